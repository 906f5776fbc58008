<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="BelmeRel.Default" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sirius - Login</title>
</head>
<body>
    <form id="formlogin" runat="server">
        <h1>Login</h1>
        <p><input type="text" id="loginusername" placeholder="Username" runat="server" /></p>
        <p><input type="password" id="loginpassword" placeholder="Password" runat="server" /></p>
        <p><asp:Button ID="loginbutton" runat="server" Text="Login" OnClick="LoginButton_Click" /></p>
        <p><a href="Register.aspx">Register</a></p>
    </form>
</body>
</html>
