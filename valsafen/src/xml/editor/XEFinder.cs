/*
 * Holds search options and tests strings against a regex pattern. Init must run after the options
 * are set and before Match. It splits a "name=value" search into AttributeName and AttributeValue,
 * and it turns on case-insensitive matching unless IsMatchCase is set.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace valsafen.xml.editor
{
    public class XEFinder
    {
        private RegexOptions _regexOptions;

        public void Init()
        {
            if (IsAttributeNameValueSearch)
            {
                // For example, id = "a1" gives AttributeName "id" and AttributeValue "a1". A
                // search with no '=' or with more than one leaves both properties unset.
                String[] kv = Search.Split(new char[] { '=' });
                if (kv.Length == 2)
                {
                    AttributeName = kv[0].Trim();
                    AttributeValue = kv[1].Trim().Replace("\"", "");
                }
            }

            if (!IsMatchCase)
            {
                // _regexOptions otherwise keeps its default of None, which makes matching
                // case-sensitive.
                _regexOptions = RegexOptions.IgnoreCase;
            }
        }

        public bool Match(String input, String pattern)
        {
            if (IsMatchWholeWord)
            {
                // The anchors require the whole input to match: "ab" then matches "ab" but not
                // "abc". The non-capturing group keeps an alternation such as a|b inside both
                // anchors.
                pattern = "^(?:" + pattern + ")$";
            }

            return Regex.Match(input, pattern, _regexOptions).Success;
        }

        public String Search
        {
            get;
            set;
        }

        public Boolean IsElementNameSearch
        {
            get;
            set;
        }

        public Boolean IsAttributeNameSearch
        {
            get;
            set;
        }

        public Boolean IsAttributeValueSearch
        {
            get;
            set;
        }

        public Boolean IsAttributeNameValueSearch
        {
            get;
            set;
        }

        public Boolean IsMatchCase
        {
            get;
            set;
        }

        public Boolean IsMatchWholeWord
        {
            get;
            set;
        }

        public String AttributeName
        {
            get;
            private set;
        }

        public String AttributeValue
        {
            get;
            private set;
        }
    }

}
