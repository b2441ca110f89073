-- A company DB, <folder above the exe>/nginx-1.2.4/yii/vgt/protected/data/<db_name>.db; the build
-- makes the empty template VSOGP_空.db from it. The next ids of tbl_sch_chk, tbl_record and
-- tbl_download_log are read from sqlite_sequence, hence AUTOINCREMENT.
CREATE TABLE tbl_config (vacuum_period INTEGER, latest_back_date DATE, backCycle INTEGER, dbBackPath TEXT);
INSERT INTO tbl_config VALUES (NULL, NULL, NULL, NULL);
CREATE TABLE tbl_site (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
CREATE TABLE tbl_ibutton (button_id TEXT NOT NULL, name TEXT, descript TEXT, category INTEGER);
CREATE TABLE tbl_site_checkpoint (site_id INTEGER NOT NULL, button_id TEXT NOT NULL, sequence INTEGER);
CREATE TABLE tbl_patrolman (button_id TEXT NOT NULL, group_id INTEGER);
CREATE TABLE tbl_sch (
  id INTEGER PRIMARY KEY, site_id INTEGER NOT NULL, start_time TEXT, end_time TEXT,
  tolerance INTEGER NOT NULL DEFAULT 0,
  Sunday INTEGER NOT NULL DEFAULT 0, Monday INTEGER NOT NULL DEFAULT 0, Tuesday INTEGER NOT NULL DEFAULT 0,
  Wednesday INTEGER NOT NULL DEFAULT 0, Thursday INTEGER NOT NULL DEFAULT 0, Friday INTEGER NOT NULL DEFAULT 0,
  Saturday INTEGER NOT NULL DEFAULT 0,
  latest_date DATE NOT NULL, equ_distribution INTEGER NOT NULL DEFAULT 0, duration INTEGER NOT NULL DEFAULT 0,
  group_id INTEGER, guard_id0 TEXT, type INTEGER, start_date TEXT NOT NULL, end_date TEXT,
  wmStart INTEGER, wmEnd INTEGER, loopDuration INTEGER, activated INTEGER NOT NULL DEFAULT 1);
CREATE TABLE tbl_sch_detail (id INTEGER PRIMARY KEY, sch_id INTEGER NOT NULL, button_id TEXT NOT NULL, begin_time TEXT, end_time TEXT);
CREATE TABLE tbl_sch_chk (
  id INTEGER PRIMARY KEY AUTOINCREMENT, schedule_id INTEGER, schedule_type INTEGER,
  begin_time DATETIME, end_time DATETIME, omision_count INTEGER, overtime_count INTEGER, elapsed_time INTEGER,
  event_count INTEGER, site_id INTEGER, chkp_cnt INTEGER, sch_guard_id TEXT, sch_group_id INTEGER,
  guard_id TEXT, group_id INTEGER);
CREATE TABLE tbl_sch_chk_chkp (
  sch_chk_id INTEGER NOT NULL, checkpoint_id TEXT NOT NULL, omited INTEGER, overtime INTEGER,
  begin_time DATETIME, end_time DATETIME, site_id INTEGER, tag_name TEXT, sch_guard_id TEXT, sch_group_id INTEGER,
  scaner_id TEXT, guard_id TEXT, group_id INTEGER, scan_time DATETIME, record_id INTEGER);
CREATE VIEW view_sch_chk AS
  SELECT sch_chk_id, checkpoint_id, begin_time, end_time, omited, overtime, site_id,
         sch_guard_id, sch_group_id AS group_id FROM tbl_sch_chk_chkp;
CREATE TABLE tbl_temp_record (
  id INTEGER PRIMARY KEY, button_id TEXT NOT NULL, scan_time DATETIME NOT NULL, record_id INTEGER NOT NULL,
  category INTEGER NOT NULL, tag_name TEXT, site_id TEXT, site_name TEXT, guard_id TEXT,
  descript VARCHAR(128) DEFAULT NULL, association INTEGER DEFAULT 0);
CREATE TABLE tbl_record (
  id INTEGER PRIMARY KEY AUTOINCREMENT, scanner_id TEXT, button_id TEXT, employee_id TEXT,
  employee_time DATETIME, group_id INTEGER, scan_time DATETIME, category INTEGER, category_name TEXT,
  tag_name TEXT, sch_chk_id TEXT, site_id TEXT, site_name TEXT, dl_log_id INTEGER,
  descript VARCHAR(128) DEFAULT NULL, association INTEGER DEFAULT 0);
CREATE TABLE tbl_download_log (
  id INTEGER PRIMARY KEY AUTOINCREMENT, scanner_id TEXT, ipdownloader_id TEXT,
  download_time DATETIME, ipdownloader_time DATETIME, uploadCount INTEGER);
CREATE TABLE tbl_scanner (
  scanner_id TEXT NOT NULL, model TEXT, download_time DATETIME, lockstate INTEGER, deadline TEXT,
  abbreviation TEXT, employee_id VARCHAR(16) DEFAULT NULL, employee_time DATETIME);
CREATE TABLE tbl_eventReport (
  eventName TEXT, scanner_id TEXT, employeeName TEXT, site_name TEXT, lastPoint TEXT, lastPtime DATETIME,
  lastPEmployeeName TEXT, nextPoint TEXT, nextPtime DATETIME, nextPEmployeeName TEXT, scan_time DATETIME,
  descript VARCHAR(128) DEFAULT NULL);
CREATE TABLE tbl_tmp (button_id TEXT, category INTEGER, name TEXT, scantime DATETIME);
