-- The server's SQLite schema, applied at every start; each statement leaves existing tables as they are.

-- licensing: the stored documents the WebCat key fingerprint is read from
CREATE TABLE IF NOT EXISTS Documents (
    DocumentId INTEGER PRIMARY KEY,
    DocumentType TEXT NOT NULL,
    UpdatedUtcTime TEXT NOT NULL
);

-- users (#4): users, server roles, teams
CREATE TABLE IF NOT EXISTS Users (
    UserId INTEGER PRIMARY KEY AUTOINCREMENT,
    UserType TEXT NOT NULL,
    UserKey TEXT NOT NULL,
    Username TEXT,
    Name TEXT,
    Email TEXT,
    Domain TEXT,
    AccountName TEXT,
    Sid TEXT,
    UpdatedFromAd TEXT,
    Password TEXT,
    Token TEXT,
    CookieSecret TEXT,
    LockSecret TEXT,
    PasswordResetSecret TEXT,
    PasswordResetDate TEXT,
    MailError TEXT,
    Archived INTEGER NOT NULL DEFAULT 0,
    RestrictedWebRole INTEGER,
    PrimaryTeamId INTEGER,
    UNIQUE (UserType, UserKey)
);
CREATE TABLE IF NOT EXISTS ServerRoles (ServerRoleId INTEGER PRIMARY KEY, Name TEXT NOT NULL);
INSERT OR IGNORE INTO ServerRoles (ServerRoleId, Name) VALUES (1, 'Administrator');
CREATE TABLE IF NOT EXISTS ServerRoleUsers (
    ServerRoleId INTEGER NOT NULL REFERENCES ServerRoles (ServerRoleId),
    UserId INTEGER NOT NULL,
    PRIMARY KEY (ServerRoleId, UserId)
);
CREATE TABLE IF NOT EXISTS Teams (TeamId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
CREATE TABLE IF NOT EXISTS TeamMembers (
    TeamId INTEGER NOT NULL REFERENCES Teams (TeamId) ON DELETE CASCADE,
    UserId INTEGER NOT NULL,
    EnvironmentId INTEGER
);
