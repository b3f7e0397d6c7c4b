-- Stand-in for the host platform: the host's tables that the project's SQL reads and no form file describes.

-- Table numbers of the forms' tables (IsPushValidator).
CREATE TABLE IF NOT EXISTS T_BF_TABLEDEFINE (
    FFORMID VARCHAR(36),
    FTABLENUMBER VARCHAR(30),
    FSEQ INT
);

-- Base data types and their sharing strategy (IOSCustomerSuppilerValidator).
CREATE TABLE IF NOT EXISTS T_META_BASEDATATYPE (
    FBASEDATATYPEID VARCHAR(36),
    FSTRATEGYTYPE INT
);

-- Business relations between organizations (ConvertOrgDefaultService).
CREATE TABLE IF NOT EXISTS T_ORG_BIZRELATION (
    FBIZRELATIONID INTEGER,
    FBRTYPEID INTEGER
);

CREATE TABLE IF NOT EXISTS T_ORG_BIZRELATIONENTRY (
    FENTRYID INTEGER,
    FBIZRELATIONID INTEGER,
    FORGID INTEGER,
    FRELATIONORGID INTEGER,
    FISDEFAULT CHAR(1),
    FISDEFAULTSORG CHAR(1)
);
