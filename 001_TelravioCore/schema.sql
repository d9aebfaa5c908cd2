-- Telravio schema for MariaDB. Loaded once into an empty database by start.sh.

CREATE TABLE Collections (
	ID INT NOT NULL PRIMARY KEY,
	Title VARCHAR(255) NOT NULL,
	Type INT NOT NULL DEFAULT 0,
	ResourcePath VARCHAR(1024) NULL
);

CREATE TABLE FieldDefinitions (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	CollectionID INT NOT NULL,
	Name VARCHAR(255) NOT NULL,
	Type INT NOT NULL DEFAULT 0,
	DCName VARCHAR(255) NULL,
	DCElement VARCHAR(255) NULL,
	KeywordSearchable TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE Images (
	ID INT NOT NULL,
	CollectionID INT NOT NULL,
	UserID INT NULL,
	Created DATETIME(6) NULL,
	Modified DATETIME(6) NULL,
	PRIMARY KEY (ID, CollectionID)
);

CREATE TABLE FieldData (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	ImageID INT NOT NULL,
	CollectionID INT NOT NULL,
	FieldID INT NOT NULL,
	FieldValue TEXT NULL,
	StartDate INT NULL,
	EndDate INT NULL,
	OriginalValue TEXT NULL,
	INDEX (CollectionID, ImageID)
);

CREATE TABLE Properties (
	CollectionID INT NOT NULL,
	PropertyKey VARCHAR(255) NOT NULL,
	PropertyValue MEDIUMTEXT NULL,
	PRIMARY KEY (CollectionID, PropertyKey)
);

CREATE TABLE Users (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Login VARCHAR(255) NOT NULL UNIQUE,
	Password CHAR(64) NULL,
	FirstName VARCHAR(255) NULL,
	LastName VARCHAR(255) NULL,
	Email VARCHAR(255) NULL,
	Administrator TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE UserGroups (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Title VARCHAR(255) NOT NULL
);

CREATE TABLE UserGroupMembers (
	GroupID INT NOT NULL,
	UserID INT NOT NULL,
	PRIMARY KEY (GroupID, UserID)
);

-- The site-wide access control list: one row per user (GroupID 0) or group (UserID 0).
CREATE TABLE AccessControl (
	UserID INT NOT NULL DEFAULT 0,
	GroupID INT NOT NULL DEFAULT 0,
	GrantPriv INT NOT NULL DEFAULT 0,
	DenyPriv INT NOT NULL DEFAULT 0,
	PRIMARY KEY (UserID, GroupID)
);

CREATE TABLE EmailTemplates (
	Name VARCHAR(255) NOT NULL PRIMARY KEY,
	Sender VARCHAR(255) NOT NULL,
	Subject VARCHAR(255) NOT NULL,
	Body TEXT NOT NULL
);

-- The first administrator signs in as admin with the password admin, to be changed at once.
INSERT INTO Users (Login, Password, FirstName, LastName, Administrator)
VALUES ('admin', SHA2('admin', 256), 'Site', 'Administrator', 1);

-- {0} new password, {1} user's full name, {2} user's email, {3} sender's full name, {4} sender's email.
INSERT INTO EmailTemplates (Name, Sender, Subject, Body) VALUES ('passwordnotification',
	'telravio@localhost', 'Your Telravio password',
	'Dear {1},\n\nyour Telravio password has been set to: {0}\n\n{3} ({4})\n');
