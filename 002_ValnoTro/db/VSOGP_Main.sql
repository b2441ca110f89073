-- Main DB, <folder above the exe>/nginx-1.2.4/yii/DB/VSOGP_Main.db: the companies, the users that
-- name each company's DB, and the tag count per company.
CREATE TABLE tbl_company (id INTEGER PRIMARY KEY, name TEXT NOT NULL, db_name TEXT NOT NULL);
CREATE TABLE tbl_user (company_id INTEGER, type INTEGER, role_id INTEGER, db_name TEXT NOT NULL, lang TEXT);
CREATE TABLE tbl_tagTotleCount (id INTEGER PRIMARY KEY, companyName TEXT, tagCnt INTEGER);
