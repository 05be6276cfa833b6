-- The server's SQLite schema, applied at every start; each statement leaves existing tables as they are.

-- licensing: the stored documents the WebCat key fingerprint is read from
CREATE TABLE IF NOT EXISTS Documents (
    DocumentId INTEGER PRIMARY KEY,
    DocumentType TEXT NOT NULL,
    UpdatedUtcTime TEXT NOT NULL
);

-- users: the users, the members of the server roles, the teams and their members
CREATE TABLE IF NOT EXISTS Users (
    UserId INTEGER PRIMARY KEY AUTOINCREMENT,
    UserType TEXT NOT NULL,
    UserKey TEXT NOT NULL COLLATE NOCASE,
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
CREATE TABLE IF NOT EXISTS ServerRoleUsers (
    ServerRoleId INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    PRIMARY KEY (ServerRoleId, UserId)
);
CREATE TABLE IF NOT EXISTS Teams (TeamId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
CREATE TABLE IF NOT EXISTS TeamMembers (
    TeamId INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    EnvironmentId INTEGER
);

-- what a user's deletion reaches: leave, notifications, tag combinations, assignments, timelines and work time settings
CREATE TABLE IF NOT EXISTS LeaveRequests (LeaveRequestId INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS LeaveTypes (LeaveTypeId INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER);
CREATE TABLE IF NOT EXISTS AnnualLeaves (AnnualLeaveId INTEGER PRIMARY KEY AUTOINCREMENT, ReceivingUserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Notifications (NotificationId INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL, Type TEXT NOT NULL, Created TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS TagCombinationLists (TagCombinationListId INTEGER PRIMARY KEY AUTOINCREMENT);
CREATE TABLE IF NOT EXISTS Assignments (AssignmentId INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Timelines (TimelineKey TEXT PRIMARY KEY, UserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS WorkTimeSettingsCustomUsers (UserId INTEGER NOT NULL, UserType TEXT);
