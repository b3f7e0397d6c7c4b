-- Stand-in for the host platform: the host's tables that the project's SQL reads and no form file describes.

-- Table numbers of the forms' tables (IsPushValidator).
CREATE TABLE IF NOT EXISTS T_BF_TABLEDEFINE (
    FFORMID VARCHAR(36),
    FTABLENUMBER VARCHAR(30),
    FSEQ INT
);

-- Business-flow instance links: entry FSID of table FSTABLENAME went on to entry FTID of table FTTABLENAME
-- (tables named by their table numbers, which in the stand-in are the entity table names).
CREATE TABLE IF NOT EXISTS T_BF_INSTANCEENTRY (
    FSTABLENAME VARCHAR(30),
    FSID INTEGER,
    FTTABLENAME VARCHAR(30),
    FTID INTEGER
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

-- Material auxiliary properties in use in each organization, with the key of the field that holds each
-- one's value on form BD_FLEXSITEMDETAILV (IFlexService.GetAuxPropIdInAllOrgs).
CREATE TABLE IF NOT EXISTS T_BD_AUXPROPFLEX (
    FUSEORGID INTEGER,
    FAUXPROPID INTEGER,
    FFLEXNUMBER VARCHAR(30)
);
