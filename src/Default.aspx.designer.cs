namespace BelmeRel
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm formlogin;

        protected global::System.Web.UI.HtmlControls.HtmlInputText loginusername;

        protected global::System.Web.UI.HtmlControls.HtmlInputPassword loginpassword;

        protected global::System.Web.UI.WebControls.Button loginbutton;
    }
}
