<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Register.aspx.cs" Inherits="BelmeRel.Register" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sirius - Register</title>
</head>
<body>
    <form id="formregister" runat="server">
        <h1>Register</h1>
        <p><input type="text" id="registerusername" placeholder="Username" runat="server" /></p>
        <p><input type="text" id="registeremail" placeholder="Email" runat="server" /></p>
        <p><input type="password" id="registerpassword" placeholder="Password" runat="server" /></p>
        <p><input type="password" id="registerpasswordverify" placeholder="Verify Password" runat="server" /></p>
        <p><asp:Button ID="RegisterButton" runat="server" Text="Register" OnClick="RegisterButton_Click" /></p>
        <p><a href="Default.aspx">Login</a></p>
    </form>
</body>
</html>
