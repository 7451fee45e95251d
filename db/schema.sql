-- Tables and functions the app reads and writes on the backend, with the columns its row types
-- and queries name. Ids are text (uuid strings), times timestamptz. The sign-in users table is
-- the backend's own; every other user_id column holds one of its ids.

CREATE TABLE IF NOT EXISTS auth_users (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    email text NOT NULL UNIQUE,
    password_hash text NOT NULL,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS profiles (
    id text PRIMARY KEY,
    name text,
    pin_key text,
    invite_code text,
    is_tester boolean NOT NULL DEFAULT false,
    tester_key text,
    is_admin boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS invite_codes (
    code text PRIMARY KEY,
    is_active boolean NOT NULL DEFAULT true
);

CREATE TABLE IF NOT EXISTS project_groups (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    name text NOT NULL DEFAULT '',
    color text,
    created_at timestamptz NOT NULL DEFAULT now(),
    locked_at timestamptz
);

CREATE TABLE IF NOT EXISTS projects (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    name text NOT NULL DEFAULT '',
    icon text,
    color text,
    project_group_id text,
    created_at timestamptz NOT NULL DEFAULT now(),
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS folders (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    project_id text,
    name text NOT NULL DEFAULT '',
    icon text,
    color text,
    created_at timestamptz NOT NULL DEFAULT now(),
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS thread_rooms (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    project_id text,
    folder_id text,
    title text NOT NULL DEFAULT '',
    pinned boolean NOT NULL DEFAULT false,
    favorite boolean NOT NULL DEFAULT false,
    is_quick_notes boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    deleted_at timestamptz
);

CREATE TABLE IF NOT EXISTS memo_messages (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    thread_room_id text NOT NULL,
    content text NOT NULL DEFAULT '',
    checked boolean NOT NULL DEFAULT false,
    sort_order bigint,
    has_attachment boolean NOT NULL DEFAULT false,
    attachment_bytes bigint NOT NULL DEFAULT 0,
    tag_id text,
    tag_ids text,
    parent_id text,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS memo_messages_room ON memo_messages (thread_room_id, created_at);
CREATE INDEX IF NOT EXISTS memo_messages_updated ON memo_messages (user_id, updated_at);

-- One row per deleted memo id, so other devices and the search cache can drop it.
CREATE TABLE IF NOT EXISTS deleted_memos (
    id text PRIMARY KEY,
    user_id text NOT NULL,
    deleted_at timestamptz NOT NULL DEFAULT now()
);

-- Every deleted memo leaves a tombstone, which the clients' incremental syncs read.
CREATE OR REPLACE FUNCTION memo_tombstone() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO deleted_memos (id, user_id) VALUES (OLD.id, OLD.user_id)
    ON CONFLICT (id) DO UPDATE SET deleted_at = now();
    RETURN OLD;
END $$;
CREATE OR REPLACE TRIGGER memo_messages_tombstone AFTER DELETE ON memo_messages
    FOR EACH ROW EXECUTE FUNCTION memo_tombstone();

CREATE TABLE IF NOT EXISTS user_settings (
    user_id text PRIMARY KEY,
    brain_settings jsonb NOT NULL DEFAULT '{}'::jsonb
);

CREATE TABLE IF NOT EXISTS timer_states (
    user_id text PRIMARY KEY,
    total_seconds double precision NOT NULL DEFAULT 0,
    end_epoch bigint,
    remaining_seconds double precision NOT NULL DEFAULT 0,
    paused boolean NOT NULL DEFAULT false,
    done boolean NOT NULL DEFAULT false,
    device_id text,
    updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS snippets (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    shortcut text NOT NULL DEFAULT '',
    content text NOT NULL DEFAULT '',
    sort_order integer NOT NULL DEFAULT 0,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS tags (
    id text PRIMARY KEY DEFAULT gen_random_uuid()::text,
    user_id text NOT NULL,
    name text NOT NULL DEFAULT '',
    color text NOT NULL DEFAULT '',
    sort_order integer NOT NULL DEFAULT 0,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS notepad_contents (
    room_id text PRIMARY KEY,
    content text
);

-- Bytes of attachments the user's memos hold.
CREATE OR REPLACE FUNCTION get_user_storage_bytes(p_user_id text) RETURNS bigint
LANGUAGE sql STABLE AS $$
    SELECT coalesce(sum(attachment_bytes), 0)::bigint FROM memo_messages WHERE user_id = p_user_id
$$;

CREATE OR REPLACE FUNCTION get_admin_stats() RETURNS json
LANGUAGE sql STABLE AS $$
    SELECT json_build_object(
        'total_users', (SELECT count(*) FROM auth_users),
        'total_memos', (SELECT count(*) FROM memo_messages),
        'total_storage_bytes', (SELECT coalesce(sum(attachment_bytes), 0) FROM memo_messages))
$$;

CREATE OR REPLACE FUNCTION get_admin_growth_stats() RETURNS json
LANGUAGE sql STABLE AS $$
    SELECT json_build_object(
        'new_users_7d', (SELECT count(*) FROM auth_users WHERE created_at > now() - interval '7 days'),
        'new_memos_7d', (SELECT count(*) FROM memo_messages WHERE created_at > now() - interval '7 days'))
$$;

-- Users by their latest memo change, most recent first.
CREATE OR REPLACE FUNCTION get_admin_active_users() RETURNS json
LANGUAGE sql STABLE AS $$
    SELECT coalesce(json_agg(u ORDER BY u.last_active_at DESC NULLS LAST), '[]'::json) FROM (
        SELECT a.id AS user_id, p.name, max(m.updated_at) AS last_active_at, count(m.id) AS memo_count
        FROM auth_users a
        LEFT JOIN profiles p ON p.id = a.id
        LEFT JOIN memo_messages m ON m.user_id = a.id
        GROUP BY a.id, p.name) u
$$;

-- Every account has its user_settings row from sign-up on.
CREATE OR REPLACE FUNCTION user_settings_row() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO user_settings (user_id) VALUES (NEW.id) ON CONFLICT (user_id) DO NOTHING;
    RETURN NEW;
END $$;
CREATE OR REPLACE TRIGGER auth_users_settings AFTER INSERT ON auth_users
    FOR EACH ROW EXECUTE FUNCTION user_settings_row();

-- Every update of a memo moves its updated_at, which the incremental syncs read.
CREATE OR REPLACE FUNCTION touch_updated_at() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.updated_at = now();
    RETURN NEW;
END $$;
CREATE OR REPLACE TRIGGER memo_messages_touch BEFORE UPDATE ON memo_messages
    FOR EACH ROW EXECUTE FUNCTION touch_updated_at();
