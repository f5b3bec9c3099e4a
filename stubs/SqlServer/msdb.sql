-- The SQL Server stand-in's msdb: the backup and restore history tables, with the columns that
-- the forms' SQL and the stand-in's BACKUP and RESTORE use.
CREATE TABLE IF NOT EXISTS backupmediaset (media_set_id INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS backupmediafamily (media_set_id INTEGER NOT NULL, physical_device_name NVARCHAR(260) NOT NULL);
CREATE TABLE IF NOT EXISTS backupset (backup_set_id INTEGER PRIMARY KEY, media_set_id INTEGER NOT NULL, database_name NVARCHAR(128), backup_finish_date DATETIME);
CREATE TABLE IF NOT EXISTS backupfile (backup_set_id INTEGER NOT NULL, physical_name NVARCHAR(260));
CREATE TABLE IF NOT EXISTS restorehistory (restore_history_id INTEGER PRIMARY KEY, restore_date DATETIME, destination_database_name NVARCHAR(128), backup_set_id INTEGER);
CREATE TABLE IF NOT EXISTS restorefile (restore_history_id INTEGER NOT NULL, destination_phys_name NVARCHAR(260));
CREATE TABLE IF NOT EXISTS restorefilegroup (restore_history_id INTEGER NOT NULL, filegroup_name NVARCHAR(128));
