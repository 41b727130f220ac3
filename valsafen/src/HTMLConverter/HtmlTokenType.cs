namespace HTMLConverter {
    /// <summary>
    /// Members take the values 0 to 9 in the order declared, so reordering them changes their
    /// integer values.
    /// </summary>
    internal enum HtmlTokenType {
        OpeningTagStart, // <script
        ClosingTagStart, // </script
        TagEnd, // > in <script>
        EmptyTagEnd, // /> in <hr/>
        EqualSign, // = in <script type="text/javascript">
        Name, // script in <script>
        Atom, // "text/javascript" in <script type="text/javascript">
        Text, // alert("Hello World"); in <script type="text/javascript">alert("Hello World");</script>
        Comment, 
        EOF
    }
}
