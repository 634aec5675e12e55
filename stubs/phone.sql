-- A stand-in for Android's API: the schema of the phone's content providers (contacts, SMS, media), made into phone.db.

-- Contacts: content://com.android.contacts/contacts, /data/phones, /phone_lookup
CREATE TABLE contacts (
	_id INTEGER PRIMARY KEY,
	lookup TEXT UNIQUE NOT NULL,
	display_name TEXT,
	photo_uri TEXT,
	photo_thumb_uri TEXT,
	contact_last_updated_timestamp INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE data (
	_id INTEGER PRIMARY KEY,
	contact_id INTEGER NOT NULL REFERENCES contacts (_id),
	mimetype TEXT NOT NULL DEFAULT 'vnd.android.cursor.item/phone_v2',
	data1 TEXT,
	data4 TEXT
);

CREATE VIEW phones AS
	SELECT data._id, contact_id, lookup, display_name, photo_uri, photo_thumb_uri, contact_last_updated_timestamp, mimetype, data1, data4
	FROM data JOIN contacts ON contacts._id = contact_id
	WHERE mimetype = 'vnd.android.cursor.item/phone_v2';

CREATE VIEW phone_lookup AS
	SELECT contact_id AS _id, lookup, display_name, photo_uri, photo_thumb_uri, data1 AS number, data4 AS normalized_number
	FROM phones;

-- SMS: content://sms, content://mms-sms/canonical-addresses, content://mms-sms/conversations?simple=true
CREATE TABLE canonical_addresses (
	_id INTEGER PRIMARY KEY,
	address TEXT
);

CREATE TABLE threads (
	_id INTEGER PRIMARY KEY,
	date INTEGER DEFAULT 0,
	message_count INTEGER DEFAULT 0,
	recipient_ids TEXT,
	snippet TEXT,
	snippet_cs INTEGER DEFAULT 0,
	read INTEGER DEFAULT 1,
	type INTEGER DEFAULT 0,
	error INTEGER DEFAULT 0,
	has_attachment INTEGER DEFAULT 0
);

CREATE TABLE sms (
	_id INTEGER PRIMARY KEY,
	thread_id INTEGER,
	address TEXT,
	date INTEGER DEFAULT (CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER)),
	date_sent INTEGER DEFAULT 0,
	read INTEGER DEFAULT 0,
	type INTEGER,
	body TEXT
);

-- As the provider does: a thread per recipient (getOrCreateThreadId), non-inbox messages are read,
-- and the thread's date, snippet, message count (drafts aside) and read flag follow its messages.
CREATE TRIGGER sms_insert AFTER INSERT ON sms
BEGIN
	INSERT INTO canonical_addresses (address)
		SELECT NEW.address WHERE NEW.thread_id IS NULL AND NOT EXISTS (SELECT 1 FROM canonical_addresses WHERE address = NEW.address);
	INSERT INTO threads (recipient_ids)
		SELECT CAST(_id AS TEXT) FROM canonical_addresses
		WHERE NEW.thread_id IS NULL AND address = NEW.address AND NOT EXISTS (SELECT 1 FROM threads WHERE recipient_ids = CAST(canonical_addresses._id AS TEXT));
	UPDATE sms SET
		thread_id = COALESCE(NEW.thread_id, (SELECT threads._id FROM threads JOIN canonical_addresses ON recipient_ids = CAST(canonical_addresses._id AS TEXT) WHERE address = NEW.address)),
		read = CASE WHEN NEW.type = 1 THEN NEW.read ELSE 1 END
		WHERE _id = NEW._id;
	UPDATE threads SET
		date = NEW.date,
		snippet = NEW.body,
		message_count = (SELECT COUNT(*) FROM sms WHERE thread_id = threads._id AND type <> 3),
		read = NOT EXISTS (SELECT 1 FROM sms WHERE thread_id = threads._id AND read = 0)
		WHERE _id = (SELECT thread_id FROM sms WHERE _id = NEW._id);
END;

-- Media: content://media/external/images/media (date_modified in seconds)
CREATE TABLE images (
	_id INTEGER PRIMARY KEY,
	_data TEXT UNIQUE NOT NULL,
	date_modified INTEGER
);
