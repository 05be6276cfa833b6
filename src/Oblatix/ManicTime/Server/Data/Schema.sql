-- The server's SQLite schema, applied at every start; each statement leaves existing tables as they are.

-- licensing: the stored documents the WebCat key fingerprint is read from
CREATE TABLE IF NOT EXISTS Documents (
    DocumentId INTEGER PRIMARY KEY,
    DocumentType TEXT NOT NULL,
    UpdatedUtcTime TEXT NOT NULL
);
