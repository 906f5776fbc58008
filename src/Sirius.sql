-- The Sirius database, for MariaDB: its tables and the procedures that Database.cs calls
CREATE TABLE IF NOT EXISTS Users
(
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Username VARCHAR(50) NOT NULL UNIQUE,
    Password VARCHAR(100) NOT NULL,
    Email VARCHAR(200) NOT NULL,
    Salt VARCHAR(300) NOT NULL,
    Membership VARCHAR(50) NOT NULL DEFAULT 'User',
    Silenced INT NOT NULL DEFAULT 0,
    Banned INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Smilies
(
    Code VARCHAR(50) PRIMARY KEY,
    Image VARCHAR(200) NOT NULL
);

INSERT IGNORE INTO Smilies (Code, Image) VALUES
    (':smile:', '/Smilies/smile.png'),
    (':sad:', '/Smilies/sad.png'),
    (':wink:', '/Smilies/wink.png');

DELIMITER //

CREATE OR REPLACE PROCEDURE RegisterUser(pUsername VARCHAR(50), pPassword VARCHAR(100), pEmail VARCHAR(200), pSalt VARCHAR(300))
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE Username = pUsername) THEN
        SELECT '1';
    ELSE
        INSERT INTO Users (Username, Password, Email, Salt) VALUES (pUsername, pPassword, pEmail, pSalt);
        SELECT '0';
    END IF;
END //

CREATE OR REPLACE PROCEDURE LoginUser(pUsername VARCHAR(50), pPassword VARCHAR(100))
BEGIN
    SELECT IF(EXISTS (SELECT 1 FROM Users WHERE Username = pUsername AND Password = pPassword), '0', '1');
END //

CREATE OR REPLACE PROCEDURE GetMembership(pUsername VARCHAR(50))
BEGIN
    SELECT (SELECT Membership FROM Users WHERE Username = pUsername);
END //

CREATE OR REPLACE PROCEDURE SetMembership(pUsername VARCHAR(50), pMembership VARCHAR(50))
BEGIN
    UPDATE Users SET Membership = pMembership WHERE Username = pUsername;
    SELECT IF(EXISTS (SELECT 1 FROM Users WHERE Username = pUsername), '0', '1');
END //

CREATE OR REPLACE PROCEDURE GetUsername(pID VARCHAR(20))
BEGIN
    SELECT (SELECT Username FROM Users WHERE ID = pID);
END //

CREATE OR REPLACE PROCEDURE SetUsername(pUsername VARCHAR(50), pNewUsername VARCHAR(50))
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE Username = pNewUsername) THEN
        SELECT '1';
    ELSE
        UPDATE Users SET Username = pNewUsername WHERE Username = pUsername;
        SELECT '0';
    END IF;
END //

CREATE OR REPLACE PROCEDURE GetUserID(pUsername VARCHAR(50))
BEGIN
    SELECT (SELECT ID FROM Users WHERE Username = pUsername);
END //

CREATE OR REPLACE PROCEDURE GetSalt(pID VARCHAR(20))
BEGIN
    SELECT (SELECT Salt FROM Users WHERE ID = pID);
END //

CREATE OR REPLACE PROCEDURE SilenceUser(pUsername VARCHAR(50), pType INT)
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE Username = pUsername) THEN
        UPDATE Users SET Silenced = pType WHERE Username = pUsername;
        SELECT '0';
    ELSE
        SELECT '1';
    END IF;
END //

CREATE OR REPLACE PROCEDURE CheckSilence(pUsername VARCHAR(50))
BEGIN
    SELECT IF(EXISTS (SELECT 1 FROM Users WHERE Username = pUsername AND Silenced = 1), '1', '0');
END //

CREATE OR REPLACE PROCEDURE BanUser(pUsername VARCHAR(50), pType INT)
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE Username = pUsername) THEN
        UPDATE Users SET Banned = pType WHERE Username = pUsername;
        SELECT '0';
    ELSE
        SELECT '1';
    END IF;
END //

CREATE OR REPLACE PROCEDURE CheckBan(pUsername VARCHAR(50))
BEGIN
    SELECT IF(EXISTS (SELECT 1 FROM Users WHERE Username = pUsername AND Banned = 1), '1', '0');
END //

CREATE OR REPLACE PROCEDURE CheckSmilies(pSmilieCode VARCHAR(50))
BEGIN
    SELECT COALESCE((SELECT Image FROM Smilies WHERE Code = pSmilieCode), '0');
END //

DELIMITER ;
