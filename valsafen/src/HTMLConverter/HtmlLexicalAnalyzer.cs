/*
 * Splits an HTML string into tokens, one per call to GetNextToken, which the caller reads back
 * from NextTokenType and NextTokenText. It switches between two modes: outside a tag it produces
 * text, comment, tag-start or EOF tokens, and inside a tag ReadInsideTag produces attribute names,
 * values, equal signs and the tag end. The _insideTag flag carries the mode from one call to the
 * next, and _pos is the shared cursor that every reader advances.
 */
using System.Net;
using System.Text;

namespace HTMLConverter {
    /// <summary>
    /// Splits an HTML string into HtmlTokenType tokens. Text and attribute values come back with
    /// their entities decoded; names come back in lower case.
    /// </summary>
    internal class HtmlLexicalAnalyzer {
        private readonly string _input;
        /// <summary>
        /// Index of the next unread character; every branch moves it forward before returning.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Set after a tag name is read, and cleared by '&gt;', "/&gt;" or end of input; it sends
        /// the next call to ReadInsideTag.
        /// </summary>
        private bool _insideTag;

        internal HtmlLexicalAnalyzer(string input) {
            // A null input becomes empty, so the first token is EOF.
            _input = input ?? "";
        }

        internal HtmlTokenType NextTokenType { get; private set; }

        /// <summary>
        /// Set to "" at the start of each call, so tokens without text, such as TagEnd or
        /// EqualSign, report an empty string.
        /// </summary>
        internal string NextTokenText { get; private set; }

        internal void GetNextToken() {
            NextTokenText = "";
            if (_insideTag) {
                ReadInsideTag();
                return;
            }
            if (_pos >= _input.Length) {
                NextTokenType = HtmlTokenType.EOF;
                return;
            }
            // A '<' only counts as markup when another character follows it; a trailing '<' is
            // read as text.
            if (_input[_pos] == '<' && _pos + 1 < _input.Length) {
                char next = _input[_pos + 1];
                if (next == '!') {
                    // Comments, DOCTYPE and CDATA markers carry no content for the document.
                    bool comment = string.CompareOrdinal(_input, _pos, "<!--", 0, 4) == 0;
                    // Comments end at "-->", while DOCTYPE and CDATA markers end at the first '>'.
                    // Without a terminator, the rest of the input is consumed. For example,
                    // "<!DOCTYPE html>" gives the text "<!DOCTYPE html" and leaves _pos just past
                    // the '>'.
                    int end = comment ? _input.IndexOf("-->", _pos + 4) : _input.IndexOf('>', _pos);
                    NextTokenText = end < 0 ? _input.Substring(_pos) : _input.Substring(_pos, end - _pos);
                    _pos = end < 0 ? _input.Length : end + (comment ? 3 : 1);
                    NextTokenType = HtmlTokenType.Comment;
                    return;
                }
                // "</" is a closing tag only when a letter follows it. So "a < b" and "</ x" fall
                // through to text.
                bool closing = next == '/' && _pos + 2 < _input.Length && char.IsLetter(_input[_pos + 2]);
                if (closing || char.IsLetter(next)) {
                    _pos += closing ? 2 : 1;
                    NextTokenType = closing ? HtmlTokenType.ClosingTagStart : HtmlTokenType.OpeningTagStart;
                    NextTokenText = ReadName();
                    _insideTag = true;
                    return;
                }
            }
            // Text runs to the next '<' that starts a tag or comment.
            int start = _pos;
            // The first character is taken unconditionally, so a '<' that did not start a tag
            // joins the text and the loop always makes progress.
            _pos++;
            while (_pos < _input.Length && !(_input[_pos] == '<' && _pos + 1 < _input.Length &&
                   (char.IsLetter(_input[_pos + 1]) || _input[_pos + 1] == '/' || _input[_pos + 1] == '!'))) {
                _pos++;
            }
            NextTokenType = HtmlTokenType.Text;
            // Entities are decoded here, so "a &amp; b" comes back as "a & b".
            NextTokenText = WebUtility.HtmlDecode(_input.Substring(start, _pos - start));
        }

        private void ReadInsideTag() {
            // White space between attributes is skipped and produces no token.
            while (_pos < _input.Length && char.IsWhiteSpace(_input[_pos])) {
                _pos++;
            }
            // End of input inside an unclosed tag leaves tag mode, so later calls keep returning
            // EOF.
            if (_pos >= _input.Length) {
                _insideTag = false;
                NextTokenType = HtmlTokenType.EOF;
                return;
            }
            char c = _input[_pos];
            if (c == '>') {
                _pos++;
                _insideTag = false;
                NextTokenType = HtmlTokenType.TagEnd;
            } else if (c == '/' && _pos + 1 < _input.Length && _input[_pos + 1] == '>') {
                _pos += 2;
                _insideTag = false;
                NextTokenType = HtmlTokenType.EmptyTagEnd;
            } else if (c == '=') {
                _pos++;
                NextTokenType = HtmlTokenType.EqualSign;
            } else if (c == '"' || c == '\'') {
                // A quoted value runs to the next matching quote, so a value in double quotes may
                // contain single quotes. An unterminated quote takes the rest of the input.
                int end = _input.IndexOf(c, _pos + 1);
                if (end < 0) {
                    end = _input.Length;
                }
                NextTokenText = WebUtility.HtmlDecode(_input.Substring(_pos + 1, end - _pos - 1));
                _pos = end + 1;
                NextTokenType = HtmlTokenType.Atom;
            } else if (char.IsLetter(c) || c == '_' || c == ':') {
                NextTokenText = ReadName();
                NextTokenType = HtmlTokenType.Name;
            } else {
                // An unquoted value, or a stray character such as a lone '/'.
                int start = _pos;
                // An unquoted value stops at white space, '>' or "/>", so "width=10/>" gives the
                // Atom "10" followed by EmptyTagEnd.
                while (_pos < _input.Length && !char.IsWhiteSpace(_input[_pos]) && _input[_pos] != '>' &&
                       !(_input[_pos] == '/' && _pos + 1 < _input.Length && _input[_pos + 1] == '>')) {
                    _pos++;
                }
                if (_pos == start) {
                    _pos++;
                }
                NextTokenText = WebUtility.HtmlDecode(_input.Substring(start, _pos - start));
                NextTokenType = HtmlTokenType.Atom;
            }
        }

        /// <summary>
        /// Called only when the current character is already a valid name start, so the result is
        /// never empty there.
        /// </summary>
        private string ReadName() {
            StringBuilder name = new StringBuilder();
            while (_pos < _input.Length && (char.IsLetterOrDigit(_input[_pos]) || "-_:.".IndexOf(_input[_pos]) >= 0)) {
                name.Append(char.ToLowerInvariant(_input[_pos]));
                _pos++;
            }
            return name.ToString();
        }
    }
}
