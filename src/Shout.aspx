<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Shout.aspx.cs" Inherits="BelmeRel.Shout" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sirius - Shout Box</title>
    <script src="/Scripts/jquery/dist/jquery.min.js"></script>
    <script src="/Scripts/signalr/jquery.signalR.min.js"></script>
</head>
<body>
    <ul id="users"></ul>
    <div id="shouts"></div>
    <form id="SendMessage" runat="server">
        <asp:TextBox ID="chatuimessage" runat="server" autocomplete="off" />
        <input type="submit" value="Shout" />
    </form>
    <script>
        var username = '<%= HttpUtility.JavaScriptStringEncode(username) %>';
        var userid = '<%= HttpUtility.JavaScriptStringEncode(userid) %>';
        var messageBox = $('#<%= chatuimessage.ClientID %>');
        var editShoutID = null;
        var connection = $.hubConnection('/signalr', { useDefaultPath: false });
        var chat = connection.createHubProxy('chatEngine');

        function addUser(id, userName, color) {
            $('<li>').attr('data-id', id).css('color', color).text(userName).appendTo('#users');
        }

        function listUsers(users) {
            $('#users').empty();
            $.each(users, function (i, user) { addUser(user.ConnectionID, user.UserName, user.UserColor); });
        }

        function findShout(shoutID) {
            return $('#shouts .shout').filter(function () { return $(this).attr('data-shout') === shoutID; });
        }

        // message is HTML that the hub has already encoded
        function addShout(userName, shoutID, color, message, timeStamp) {
            $('<div class="shout">').attr('data-shout', shoutID)
                .append($('<span>').text(timeStamp + ' '))
                .append($('<b>').css('color', color).text(userName + ': '))
                .append($('<span class="message">').html(message))
                .prependTo('#shouts');
        }

        chat.on('onConnected', function (id, userName, users, messages) {
            listUsers(users);
            $('#shouts').empty();
            $.each(messages, function (i, m) { addShout(m.UserName, m.ShoutID, m.Color, m.Message, m.TimeStamp); });
        });
        chat.on('onNewUserConnected', function (id, userName, color, membership) { addUser(id, userName, color); });
        chat.on('onUserDisconnected', function (id, users) { listUsers(users); });
        chat.on('messageReceived', addShout);
        chat.on('pruneShouts', function (shoutID) { findShout(shoutID).remove(); });
        chat.on('clearShoutBox', function () { $('#shouts').empty(); });
        chat.on('redirectClient', function (url) { window.location.href = url; });
        chat.on('refreshClient', function () { window.location.reload(); });
        chat.on('startEdit', function (shoutID, message) {
            editShoutID = shoutID;
            messageBox.val($('<div>').html(message).text()).focus();
        });
        chat.on('allClientsEditShout', function (message, shoutID) { findShout(shoutID).find('.message').html(message); });

        $('#shouts').on('click', '.shout', function () {
            chat.invoke('CheckShoutEdit', $(this).attr('data-shout'), userid, username, $(this).find('.message').text());
        });

        $('#SendMessage').submit(function (e) {
            e.preventDefault();
            if (editShoutID !== null) {
                chat.invoke('ShoutEdit', messageBox.val(), editShoutID, username);
                editShoutID = null;
            }
            else {
                chat.invoke('SendMessageToAll', username, userid, messageBox.val());
            }
            messageBox.val('');
        });

        connection.start({ transport: 'longPolling' }).done(function () {
            chat.invoke('Connect', username, userid);
        });
    </script>
</body>
</html>
