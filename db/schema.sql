-- Схема базы dbwork. Выполняется от имени selrelia_dp: таблицы лежат в его схеме,
-- поэтому программа находит их и без префикса selrelia_dp (путь поиска "$user").

CREATE SCHEMA selrelia_dp;

-- crypt() и gen_salt() для хешей паролей
CREATE EXTENSION IF NOT EXISTS pgcrypto SCHEMA selrelia_dp;

CREATE TABLE selrelia_dp.users (
    login    varchar(50)  PRIMARY KEY,
    password varchar(100) NOT NULL,
    role     varchar(20)  NOT NULL CHECK (role IN ('admin', 'teacher', 'student'))
);

CREATE TABLE selrelia_dp.login_logs (
    id         serial PRIMARY KEY,
    user_role  varchar(20)  NOT NULL,
    status     varchar(50)  NOT NULL,
    login_time timestamp    NOT NULL
);

CREATE TABLE selrelia_dp.groups (
    id varchar(20) PRIMARY KEY
);

CREATE TABLE selrelia_dp.students (
    record_book_id integer      PRIMARY KEY,
    last_name      varchar(50)  NOT NULL,
    first_name     varchar(50)  NOT NULL,
    group_id       varchar(20)  NOT NULL REFERENCES selrelia_dp.groups (id)
);

CREATE TABLE selrelia_dp.subjects (
    id    serial PRIMARY KEY,
    title varchar(100) NOT NULL
);

CREATE TABLE selrelia_dp.teachers (
    id         serial PRIMARY KEY,
    last_name  varchar(50) NOT NULL,
    first_name varchar(50) NOT NULL
);

CREATE TABLE selrelia_dp.grades (
    id             serial  PRIMARY KEY,
    record_book_id integer NOT NULL REFERENCES selrelia_dp.students (record_book_id),
    subject_id     integer NOT NULL REFERENCES selrelia_dp.subjects (id),
    grade          integer NOT NULL
);

-- Пользователи для входа, по одному на роль; пароль хранится хешем bcrypt
INSERT INTO selrelia_dp.users (login, password, role) VALUES
    ('admin',   crypt('admin123',   gen_salt('bf')), 'admin'),
    ('teacher', crypt('teacher123', gen_salt('bf')), 'teacher'),
    ('student', crypt('student123', gen_salt('bf')), 'student');
