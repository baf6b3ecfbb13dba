-- LeadTracker's tables and stored procedures for PostgreSQL, where the SQL Server stand-in
-- (stubs/SqlServerStandIn) runs each procedure dbo.Name as the function dbo.Name. Loading it
-- drops and recreates schema dbo.
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;

CREATE TABLE dbo.clients (
    clientid int PRIMARY KEY,
    client varchar(100) NOT NULL
);

CREATE TABLE dbo.users (
    userid serial PRIMARY KEY,
    username varchar(100) NOT NULL UNIQUE,
    password varchar(100) NOT NULL,
    clientid int NOT NULL REFERENCES dbo.clients
);

CREATE TABLE dbo.campaigns (
    campaignid int PRIMARY KEY,
    clientid int NOT NULL REFERENCES dbo.clients,
    campaign varchar(100) NOT NULL,
    key_validate varchar(100) NOT NULL,
    ndays_validate int NOT NULL,
    email_notifications varchar(1000)
);

CREATE TABLE dbo.leads (
    leadid serial PRIMARY KEY,
    campaignid int NOT NULL REFERENCES dbo.campaigns,
    inputtypeid int NOT NULL,
    date timestamp NOT NULL,
    idtrx int,
    stateleadid int NOT NULL DEFAULT 1
);

CREATE TABLE dbo.leaddata (
    leaddataid serial PRIMARY KEY,
    leadid int NOT NULL REFERENCES dbo.leads,
    key varchar(100) NOT NULL,
    value varchar(1000)
);

CREATE FUNCTION dbo.GetConfigCampaignById(campaignid int)
RETURNS TABLE ("KEY_VALIDATE" varchar, "NDAYS_VALIDATE" int, "EMAIL_NOTIFICATIONS" varchar, "CAMPAIGN" varchar)
LANGUAGE sql AS $$
    SELECT key_validate, ndays_validate, email_notifications, campaign FROM dbo.campaigns WHERE campaignid = $1
$$;

-- A row for each lead of the campaign from the last ndays days whose data holds key with value.
CREATE FUNCTION dbo.GetKeyValueByValueDateAndCampaign(key varchar, value varchar, ndays int, campaignid int)
RETURNS TABLE ("LEADID" int)
LANGUAGE sql AS $$
    SELECT l.leadid FROM dbo.leads l JOIN dbo.leaddata d ON d.leadid = l.leadid
    WHERE l.campaignid = $4 AND d.key = $1 AND d.value = $2 AND l.date >= localtimestamp - make_interval(days => $3)
$$;

CREATE FUNCTION dbo.AddLead(campaignid int, inputtypeid int, date timestamp, idtrx int DEFAULT NULL)
RETURNS int
LANGUAGE sql AS $$
    INSERT INTO dbo.leads (campaignid, inputtypeid, date, idtrx) VALUES ($1, $2, $3, $4) RETURNING leadid
$$;

CREATE FUNCTION dbo.AddLeadData(leadid int, key varchar, value varchar)
RETURNS void
LANGUAGE sql AS $$
    INSERT INTO dbo.leaddata (leadid, key, value) VALUES ($1, $2, $3)
$$;

CREATE FUNCTION dbo.GetLeadsDataByLeadId(leadid int)
RETURNS TABLE ("KEY" varchar, "VALUE" varchar)
LANGUAGE sql AS $$
    SELECT key, value FROM dbo.leaddata WHERE leadid = $1 ORDER BY leaddataid
$$;

CREATE FUNCTION dbo.UpdateLeadState(leadid int, stateleadid int)
RETURNS void
LANGUAGE sql AS $$
    UPDATE dbo.leads SET stateleadid = $2 WHERE leadid = $1
$$;

CREATE FUNCTION dbo.GetUser(username varchar, password varchar)
RETURNS TABLE ("USERID" int, "USERNAME" varchar, "CLIENTID" int)
LANGUAGE sql AS $$
    SELECT userid, username, clientid FROM dbo.users WHERE username = $1 AND password = $2
$$;

CREATE FUNCTION dbo.GetCampaignsByClientId(clientid int)
RETURNS TABLE ("CAMPAIGNID" int, "CAMPAIGN" varchar)
LANGUAGE sql AS $$
    SELECT campaignid, campaign FROM dbo.campaigns WHERE clientid = $1 ORDER BY campaignid
$$;

-- One row per item of lead data, for the leads whose DATE falls on the days datefrom to dateto.
CREATE FUNCTION dbo.GetLeadsByCampaignIdAndDate(campaignid int, datefrom timestamp, dateto timestamp)
RETURNS TABLE ("LEADID" int, "DATE" timestamp, "INPUTTYPEID" int, "IDTRX" int, "STATELEADID" int, "KEY" varchar, "VALUE" varchar)
LANGUAGE sql AS $$
    SELECT l.leadid, l.date, l.inputtypeid, l.idtrx, l.stateleadid, d.key, d.value
    FROM dbo.leads l JOIN dbo.leaddata d ON d.leadid = l.leadid
    WHERE l.campaignid = $1 AND l.date::date BETWEEN $2::date AND $3::date
    ORDER BY l.leadid, d.leaddataid
$$;
