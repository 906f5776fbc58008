namespace BelmeRel
{
    public partial class Register
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm formregister;

        protected global::System.Web.UI.HtmlControls.HtmlInputText registerusername;

        protected global::System.Web.UI.HtmlControls.HtmlInputText registeremail;

        protected global::System.Web.UI.HtmlControls.HtmlInputPassword registerpassword;

        protected global::System.Web.UI.HtmlControls.HtmlInputPassword registerpasswordverify;

        protected global::System.Web.UI.WebControls.Button RegisterButton;
    }
}
