// Stand-in for the mshtml COM interop of the browser control (not referable from this build):
// only the members that XEUtils.WebBrowser_LoadCompleted calls. On Windows the real interop
// assembly takes its place; here a document has no active element, so the help browser falls
// back to its default height.
namespace mshtml
{
    public class HTMLDocument
    {
        public object activeElement { get; set; }
    }

    public interface IHTMLElement2
    {
        int scrollHeight { get; }
    }
}
