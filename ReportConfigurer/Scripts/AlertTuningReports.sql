-- Run by the installer with isql against the database chosen for the Alert Tuning Reports.
SELECT DB_NAME()
GO
