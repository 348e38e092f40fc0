-- Stand-in for SQL Server: the suite's databases and procedures in MariaDB (sprocdb, menudb, backprocdb, master).
-- Loading it again resets everything. Procedure parameters are named and ordered as the service adds them.
DROP DATABASE IF EXISTS sprocdb;
DROP DATABASE IF EXISTS menudb;
DROP DATABASE IF EXISTS backprocdb;
DROP DATABASE IF EXISTS master;
CREATE DATABASE sprocdb;
CREATE DATABASE menudb;
CREATE DATABASE backprocdb;
CREATE DATABASE master;

-- Schedules: get_scheduler_details returns these columns as they are.
CREATE TABLE sprocdb.scheduler_details (
  property_id VARCHAR(50) NOT NULL, schedule_id VARCHAR(100), schedule_type VARCHAR(10), module_id VARCHAR(50),
  schedule_name VARCHAR(255), system_or_manual VARCHAR(10), active_flag VARCHAR(1) DEFAULT 'Y', periodicity VARCHAR(10),
  day_of_the_month VARCHAR(10), month_of_the_year VARCHAR(10), schedule_time VARCHAR(8) DEFAULT '00:00',
  email_to TEXT, email_content_default TEXT, email_content TEXT, created_by VARCHAR(100), generate_details LONGTEXT,
  report_parameter LONGTEXT, file_name_format VARCHAR(255), email_to_cc TEXT, export_type VARCHAR(10), QueueID VARCHAR(50),
  export_to VARCHAR(10), export_path VARCHAR(255), chain_id VARCHAR(50), sequence_no INT NOT NULL,
  created_on DATETIME DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY (property_id, sequence_no));

-- One row per run (generate_scheduler_process) or logged failure; a row today means "ran today".
CREATE TABLE sprocdb.scheduler_log (
  log_id INT AUTO_INCREMENT PRIMARY KEY, property_id VARCHAR(50), sequence_no INT, schedule_id VARCHAR(100),
  run_date DATETIME DEFAULT CURRENT_TIMESTAMP, process_status VARCHAR(10), process_message TEXT, download_link TEXT,
  logfilepath TEXT, user_id VARCHAR(100), form_id VARCHAR(100), vo_function VARCHAR(255), DestServer VARCHAR(255),
  sql_scripts LONGTEXT);

-- Date tokens per property; fetch_reportData computes them from today when a property has no row.
CREATE TABLE sprocdb.property_period (
  property_id VARCHAR(50) PRIMARY KEY, FYS DATETIME, FYE DATETIME, PMS DATETIME, PME DATETIME, CMS DATETIME,
  CME DATETIME, CD DATETIME, PD DATETIME, PYS DATETIME, PYE DATETIME,
  CYN VARCHAR(50), CPN VARCHAR(50), PYN VARCHAR(50), PPN VARCHAR(50));

-- Export templates (get_export_template_dtls T0, T1, T2).
CREATE TABLE sprocdb.export_template (
  template_code VARCHAR(50) PRIMARY KEY, data_separator VARCHAR(10), filename_suffix_flag VARCHAR(10),
  multidt_suffix_format VARCHAR(50), singledt_suffix_format VARCHAR(50), file_type VARCHAR(20),
  filename_prefix VARCHAR(255), filename_suffix VARCHAR(255), ref_obj_template VARCHAR(255));
CREATE TABLE sprocdb.export_template_field (
  template_code VARCHAR(50), sheet_no INT, field_seq INT, field_name VARCHAR(255), field_datatype VARCHAR(50),
  field_format VARCHAR(100), field_caption VARCHAR(255), field_grand_total VARCHAR(10), aggregate_function VARCHAR(20),
  field_group_total VARCHAR(10));
CREATE TABLE sprocdb.export_template_sheet (template_code VARCHAR(50), sheet_no INT, sheet_name VARCHAR(255));

CREATE TABLE sprocdb.schedule_task_log (
  log_id INT AUTO_INCREMENT PRIMARY KEY, property_id VARCHAR(50), schedule_seq_no INT, task_status VARCHAR(10),
  task_remarks TEXT, logged_on DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE sprocdb.upgrade_log (
  log_id INT AUTO_INCREMENT PRIMARY KEY, property_id VARCHAR(50), schedule_seq_no INT, upgrade_status VARCHAR(10),
  upgrade_remarks TEXT, logged_on DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE sprocdb.sent_mail (
  log_id INT AUTO_INCREMENT PRIMARY KEY, property_id VARCHAR(50), user_id VARCHAR(100), xml_data LONGTEXT,
  error_code TEXT, saved_on DATETIME DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE sprocdb.prm_upgrade_info (
  log_id INT AUTO_INCREMENT PRIMARY KEY, property_id VARCHAR(50), product_id VARCHAR(50), parent_product_id VARCHAR(50),
  upgrade_version VARCHAR(50), xml_data LONGTEXT, release_date VARCHAR(50), saved_on DATETIME DEFAULT CURRENT_TIMESTAMP);

-- Licence and upgrade rows read in I mode (GetLicenseInfo returns these columns as they are).
CREATE TABLE sprocdb.license_info (
  property_id VARCHAR(50), chain_property_id VARCHAR(50), installer_info_xml LONGTEXT, release_file_name VARCHAR(255),
  opm1_pwd VARCHAR(100), sa_pwd VARCHAR(100), upgrade_version VARCHAR(50), email_to_download TEXT, email_to_upgrade TEXT,
  min_version_required VARCHAR(50), total_size VARCHAR(50), estimated_upgrade_time VARCHAR(50), upgrade_ftp VARCHAR(255),
  release_notes_ftp VARCHAR(255), license_info_ftp VARCHAR(255), upgrade_ftp_user_id VARCHAR(100),
  upgrade_ftp_password VARCHAR(100), upgrade_url VARCHAR(255), release_notes_url VARCHAR(255),
  license_info_url VARCHAR(255), upgrade_url_user_id VARCHAR(100), upgrade_url_password VARCHAR(100),
  release_date_char VARCHAR(50), auto_upgrade_allowed VARCHAR(10), email_cc TEXT, email_bcc TEXT, backup_ind VARCHAR(1),
  property_name VARCHAR(255), city VARCHAR(100), country VARCHAR(100), last_patch_applied VARCHAR(50),
  actual_chain_id VARCHAR(50), actual_property_id VARCHAR(50), upgrade_available_path_download VARCHAR(255),
  fullset_path VARCHAR(255), upgrade_available_path_upgrade VARCHAR(255), frontend_path VARCHAR(255),
  schedule_seq_no_download INT, schedule_seq_no_upgrade INT, version_no_int INT, upgrade_version_int INT,
  attempt_till_sys_date_download DATETIME, attempt_till_sys_date_upgrade DATETIME, release_date DATETIME,
  last_patch_applied_date DATETIME);

-- Stored Excel templates (SpReportSQLQueue RPTXLT); PropertyID '' serves every property.
CREATE TABLE menudb.report_template (
  ReportID VARCHAR(50), PropertyID VARCHAR(50) DEFAULT '', RptFileName VARCHAR(255), Attachment LONGBLOB);

-- Purchase orders for the PO print (i005r_10): the order with its approvers and scanned document, its lines, and
-- the hotel's name and address.
CREATE TABLE backprocdb.po_header (
  property_id VARCHAR(50), po_number VARCHAR(50), first_approval_by VARCHAR(100) DEFAULT '',
  first_sig_image_file_name VARCHAR(255) DEFAULT '', second_approval_by VARCHAR(100) DEFAULT '',
  second_sig_image_file_name VARCHAR(255) DEFAULT '', third_approval_by VARCHAR(100) DEFAULT '',
  third_sig_image_file_name VARCHAR(255) DEFAULT '', fourth_approval_by VARCHAR(100) DEFAULT '',
  fourth_sig_image_file_name VARCHAR(255) DEFAULT '', fifth_approval_by VARCHAR(100) DEFAULT '',
  fifth_sig_image_file_name VARCHAR(255) DEFAULT '', scan_doc_path VARCHAR(255) DEFAULT '',
  PRIMARY KEY (property_id, po_number));
CREATE TABLE backprocdb.po_detail (
  property_id VARCHAR(50), po_number VARCHAR(50), line_no INT, item_name VARCHAR(255), qty DECIMAL(18,3),
  rate DECIMAL(18,2));
CREATE TABLE backprocdb.property_info (
  property_id VARCHAR(50) PRIMARY KEY, hotel_name VARCHAR(255), hotel_address1 VARCHAR(255));

-- master.dbo.sysdatabases: the databases that exist.
CREATE VIEW master.sysdatabases AS
  SELECT SCHEMA_NAME AS name, ROW_NUMBER() OVER (ORDER BY SCHEMA_NAME) AS dbid FROM information_schema.SCHEMATA;

-- Inside procedures an unqualified name is the parameter, so columns are always qualified.
DELIMITER //

-- Active schedules whose time of day has come and that have no run logged today.
CREATE PROCEDURE sprocdb.get_scheduler_details()
BEGIN
  SELECT s.* FROM sprocdb.scheduler_details s
  WHERE s.active_flag = 'Y' AND CAST(s.schedule_time AS TIME) <= CURTIME()
    AND NOT EXISTS (SELECT 1 FROM sprocdb.scheduler_log l WHERE l.property_id = s.property_id
                    AND l.sequence_no = s.sequence_no AND l.run_date >= CURDATE())
  ORDER BY s.property_id, s.sequence_no;
END//

-- Logs the run, then runs each ';'-separated statement of the report SQL (one result set each).
CREATE PROCEDURE sprocdb.generate_scheduler_process(property_id VARCHAR(50), sequence_no VARCHAR(20),
  schedule_id VARCHAR(100), sql_scripts LONGTEXT, user_id VARCHAR(100), form_id VARCHAR(100),
  vo_function VARCHAR(255), DestServer VARCHAR(255))
BEGIN
  DECLARE LsRest LONGTEXT DEFAULT IFNULL(sql_scripts, '');
  DECLARE LsStmt LONGTEXT;
  INSERT INTO sprocdb.scheduler_log (property_id, sequence_no, schedule_id, process_status, user_id, form_id,
    vo_function, DestServer, sql_scripts)
  VALUES (property_id, sequence_no, schedule_id, 'P', user_id, form_id, vo_function, DestServer, sql_scripts);
  WHILE LsRest <> '' DO
    SET LsStmt = REGEXP_REPLACE(SUBSTRING_INDEX(LsRest, ';', 1), '^\\s+|\\s+$', '');
    SET LsRest = IF(LOCATE(';', LsRest) > 0, SUBSTRING(LsRest, LOCATE(';', LsRest) + 1), '');
    IF LsStmt <> '' THEN
      PREPARE LoStmt FROM LsStmt;
      EXECUTE LoStmt;
      DEALLOCATE PREPARE LoStmt;
    END IF;
  END WHILE;
END//

-- Date tokens: the property's row, else computed from today (financial year April-March).
CREATE PROCEDURE sprocdb.fetch_reportData(property_id VARCHAR(50))
BEGIN
  SELECT p.FYS, p.FYE, p.PMS, p.PME, p.CMS, p.CME, p.CD, p.PD, p.PYS, p.PYE, p.CYN, p.CPN, p.PYN, p.PPN
  FROM sprocdb.property_period p WHERE p.property_id = property_id
  UNION ALL
  SELECT x.fys, x.fys + INTERVAL 1 YEAR - INTERVAL 1 DAY, x.cms - INTERVAL 1 MONTH, x.cms - INTERVAL 1 DAY, x.cms,
    x.cms + INTERVAL 1 MONTH - INTERVAL 1 DAY, x.d, x.d - INTERVAL 1 DAY, x.fys - INTERVAL 1 YEAR, x.fys - INTERVAL 1 DAY,
    CONCAT(YEAR(x.fys), '-', YEAR(x.fys) + 1), DATE_FORMAT(x.cms, '%b-%Y'),
    CONCAT(YEAR(x.fys) - 1, '-', YEAR(x.fys)), DATE_FORMAT(x.cms - INTERVAL 1 MONTH, '%b-%Y')
  FROM (SELECT CAST(CURDATE() AS DATETIME) AS d,
          CAST(CONCAT(YEAR(CURDATE()) - (MONTH(CURDATE()) < 4), '-04-01') AS DATETIME) AS fys,
          CAST(CURDATE() - INTERVAL DAY(CURDATE()) - 1 DAY AS DATETIME) AS cms) x
  WHERE NOT EXISTS (SELECT 1 FROM sprocdb.property_period q WHERE q.property_id = property_id);
END//

CREATE PROCEDURE sprocdb.failure_scheduler_log(property_id VARCHAR(50), sequence_no VARCHAR(20),
  process_status VARCHAR(10), process_message TEXT, download_link TEXT)
BEGIN
  INSERT INTO sprocdb.scheduler_log (property_id, sequence_no, process_status, process_message, download_link)
  VALUES (property_id, sequence_no, process_status, process_message, download_link);
END//

-- Updates today's latest run of the schedule (a NULL keeps the column); logs a new row if there is none.
CREATE PROCEDURE sprocdb.update_scheduler_log(property_id VARCHAR(50), sequence_no VARCHAR(20),
  process_status VARCHAR(10), process_message TEXT, download_link TEXT, logfilepath TEXT)
BEGIN
  UPDATE sprocdb.scheduler_log l SET l.process_status = IFNULL(process_status, l.process_status),
    l.process_message = IFNULL(process_message, l.process_message),
    l.download_link = IFNULL(download_link, l.download_link), l.logfilepath = IFNULL(logfilepath, l.logfilepath)
  WHERE l.property_id = property_id AND l.sequence_no = sequence_no AND l.run_date >= CURDATE()
  ORDER BY l.log_id DESC LIMIT 1;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO sprocdb.scheduler_log (property_id, sequence_no, process_status, process_message, download_link,
      logfilepath)
    VALUES (property_id, sequence_no, process_status, process_message, download_link, logfilepath);
  END IF;
END//

-- FD: files of the property's runs whose links have expired (relative to WPMiscPath).
-- AD: the run's link expiry (run + 7 days); the schedule's file_name_format and the run's vo_function.
CREATE PROCEDURE sprocdb.get_schedule_reportpath(property_id VARCHAR(50), action_flag VARCHAR(10),
  sequence_no VARCHAR(20))
BEGIN
  IF action_flag = 'FD' THEN
    SELECT l.logfilepath AS file_path FROM sprocdb.scheduler_log l
    WHERE l.property_id = property_id AND l.logfilepath <> '' AND l.run_date < NOW() - INTERVAL 7 DAY;
  ELSE
    SELECT l.run_date + INTERVAL 7 DAY AS expiry_date FROM sprocdb.scheduler_log l
    WHERE l.property_id = property_id AND l.sequence_no = sequence_no ORDER BY l.log_id DESC LIMIT 1;
    SELECT s.file_name_format,
      (SELECT l.vo_function FROM sprocdb.scheduler_log l WHERE l.property_id = s.property_id
         AND l.sequence_no = s.sequence_no AND l.vo_function IS NOT NULL ORDER BY l.log_id DESC LIMIT 1) AS vo_function
    FROM sprocdb.scheduler_details s WHERE s.property_id = property_id AND s.sequence_no = sequence_no;
  END IF;
END//

CREATE PROCEDURE sprocdb.get_export_template_dtls(property_id VARCHAR(50), template_code VARCHAR(50))
BEGIN
  SELECT h.* FROM sprocdb.export_template h WHERE h.template_code = template_code;
  SELECT f.* FROM sprocdb.export_template_field f WHERE f.template_code = template_code
  ORDER BY f.sheet_no, f.field_seq;
  SELECT t.sheet_name, property_id AS property_id, t.template_code FROM sprocdb.export_template_sheet t
  WHERE t.template_code = template_code ORDER BY t.sheet_no;
END//

CREATE PROCEDURE sprocdb.UpdateScheduleLogDetails(property_id VARCHAR(50), schedule_seq_no INT,
  task_status VARCHAR(10), task_remarks TEXT)
BEGIN
  INSERT INTO sprocdb.schedule_task_log (property_id, schedule_seq_no, task_status, task_remarks)
  VALUES (property_id, schedule_seq_no, task_status, task_remarks);
END//

CREATE PROCEDURE sprocdb.UpdateUpgradeDetails(property_id VARCHAR(50), schedule_seq_no INT,
  upgrade_status VARCHAR(10), upgrade_remarks TEXT)
BEGIN
  INSERT INTO sprocdb.upgrade_log (property_id, schedule_seq_no, upgrade_status, upgrade_remarks)
  VALUES (property_id, schedule_seq_no, upgrade_status, upgrade_remarks);
END//

CREATE PROCEDURE sprocdb.save_userSentMailDetails(property_id VARCHAR(50), user_id VARCHAR(100), xml_data LONGTEXT,
  error_code TEXT)
BEGIN
  INSERT INTO sprocdb.sent_mail (property_id, user_id, xml_data, error_code)
  VALUES (property_id, user_id, xml_data, error_code);
END//

CREATE PROCEDURE sprocdb.save_prm_upgrade_info(property_id VARCHAR(50), product_id VARCHAR(50),
  parent_product_id VARCHAR(50), upgrade_version VARCHAR(50), xml_data LONGTEXT, release_date VARCHAR(50))
BEGIN
  INSERT INTO sprocdb.prm_upgrade_info (property_id, product_id, parent_product_id, upgrade_version, xml_data,
    release_date)
  VALUES (property_id, product_id, parent_product_id, upgrade_version, xml_data, release_date);
END//

CREATE PROCEDURE sprocdb.GetLicenseInfo()
BEGIN
  SELECT * FROM sprocdb.license_info;
END//

-- The stored template of a report: the property's own first, else the shared one.
CREATE PROCEDURE menudb.SpReportSQLQueue(QueueID VARCHAR(50), UserID VARCHAR(100), ReportID VARCHAR(50),
  ModuleID VARCHAR(50), PropertyID VARCHAR(50), ReportDesc VARCHAR(255), DBName VARCHAR(100), ProcName VARCHAR(255),
  ProcParams TEXT, FormulaParams TEXT, RptFileName VARCHAR(255), IsMyReports VARCHAR(10), ExportType VARCHAR(10),
  eMailID TEXT, Action VARCHAR(20), PartialPath VARCHAR(255))
BEGIN
  SELECT t.RptFileName, t.Attachment FROM menudb.report_template t
  WHERE t.ReportID = ReportID AND t.PropertyID IN (PropertyID, '') ORDER BY t.PropertyID DESC LIMIT 1;
END//

-- Deletes the property's run log older than 30 days; Column1 '' means success.
CREATE PROCEDURE backprocdb.log_archive_purge(property_id VARCHAR(50), errorcode TEXT)
BEGIN
  DELETE l FROM sprocdb.scheduler_log l WHERE l.property_id = property_id AND l.run_date < NOW() - INTERVAL 30 DAY;
  SELECT '' AS Column1;
END//

-- The PO print of INV005: the order's lines with its approvers and scanned document (T0), the hotel (T1).
CREATE PROCEDURE backprocdb.i005r_10(po_number VARCHAR(50), po_date VARCHAR(50), amd_number VARCHAR(10),
  property_id VARCHAR(50), reportcaption VARCHAR(255), download_po VARCHAR(1), user_id VARCHAR(100),
  attachment VARCHAR(1))
BEGIN
  SELECT h.po_number, d.item_name, d.qty, d.rate, h.first_approval_by,
    h.first_sig_image_file_name, h.second_approval_by, h.second_sig_image_file_name, h.third_approval_by,
    h.third_sig_image_file_name, h.fourth_approval_by, h.fourth_sig_image_file_name, h.fifth_approval_by,
    h.fifth_sig_image_file_name, h.scan_doc_path
  FROM backprocdb.po_header h
  LEFT JOIN backprocdb.po_detail d ON d.property_id = h.property_id AND d.po_number = h.po_number
  WHERE h.property_id = property_id AND h.po_number = po_number ORDER BY d.line_no;
  SELECT p.hotel_name, p.hotel_address1 FROM backprocdb.property_info p WHERE p.property_id = property_id;
END//

DELIMITER ;
