namespace BelmeRel
{
    public partial class Shout
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm SendMessage;

        protected global::System.Web.UI.WebControls.TextBox chatuimessage;
    }
}
