CREATE TABLE contacts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    phone TEXT NOT NULL,
    phone_digits TEXT NOT NULL,
    email TEXT,
    notes TEXT,
    created_at INTEGER NOT NULL,
    updated_at INTEGER NOT NULL
);

CREATE INDEX ix_contacts_phone_digits ON contacts(phone_digits);

CREATE TABLE call_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    call_id TEXT NOT NULL,
    direction INTEGER NOT NULL,
    remote_party TEXT NOT NULL,
    display_name TEXT,
    started_at INTEGER NOT NULL,
    answered_at INTEGER,
    ended_at INTEGER,
    duration_seconds INTEGER NOT NULL,
    outcome INTEGER NOT NULL
);

CREATE INDEX ix_call_history_started_at ON call_history(started_at);
