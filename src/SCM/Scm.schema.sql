-- Tables of the application itself that belong to no form (read by src/SCM services and the given SQL), in their plainest form.
-- Dates as yyyy-MM-dd, flags 1 or 0 (as text).

-- One system parameter value: organization FORGID (0 for the whole system), parameter form FFORMID
-- (e.g. STK_StockParameter), key FKEY, booleans as true or false.
CREATE TABLE IF NOT EXISTS T_SCM_SYSPARAM (FORGID INTEGER, FFORMID TEXT, FKEY TEXT, FVALUE TEXT);

-- One bill type parameter value: bill type FBILLTYPEID, parameter form FFORMID, key FKEY.
CREATE TABLE IF NOT EXISTS T_SCM_BILLTYPEPARAM (FBILLTYPEID TEXT, FFORMID TEXT, FKEY TEXT, FVALUE TEXT);

-- One close: organization FORGID closed its books of type FCLOSETYPE (STK stock, HS accounting) up to FCLOSEDATE.
CREATE TABLE IF NOT EXISTS T_SCM_ORGCLOSE (FORGID INTEGER, FCLOSETYPE TEXT, FCLOSEDATE DATETIME);

-- An operation under way: organization FORGID is running FOPERATETYPE (e.g. STKCLOSING) for the date FOPERATEDATE.
CREATE TABLE IF NOT EXISTS T_SCM_ORGOPERATING (FORGID INTEGER, FOPERATETYPE TEXT, FOPERATEDATE DATETIME);

-- The stock start date FSTARTDATE of organization FORGID.
CREATE TABLE IF NOT EXISTS T_SCM_STOCKSTART (FORGID INTEGER, FSTARTDATE DATETIME);

-- One customer material code FID (the id its base-data field holds) used by organization FUSEORGID
-- for material FMATERIALID and customer FCUSTID (0 for any customer), FDEFCARRY 1 carries it by default.
CREATE TABLE IF NOT EXISTS T_SCM_CUSTMATCODE (FID TEXT, FUSEORGID INTEGER, FCUSTID INTEGER, FMATERIALID INTEGER, FDEFCARRY TEXT);

-- One inter-organization settlement configuration FID for bills of form FFORMID, and its entities:
-- each names a form FTSFROMID that the settlement starts from.
CREATE TABLE IF NOT EXISTS T_SCM_SETTLECONFIG (FID INTEGER, FFORMID TEXT);
CREATE TABLE IF NOT EXISTS T_SCM_SETTLECONFIGENTRY (FENTRYID INTEGER, FID INTEGER, FTSFROMID TEXT);

-- One purchase price-source rule of organization FORGID (0 for the default rules) for bills of form
-- FBILLFORMID: its check type FPRICECHECKSOURCE and filter expression FFILTER (read by the given validators).
CREATE TABLE IF NOT EXISTS T_PUR_PRICESYSPARAM (FORGID INTEGER, FBILLFORMID TEXT, FPRICECHECKSOURCE TEXT, FFILTER TEXT);
