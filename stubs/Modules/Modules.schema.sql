-- Stand-in for the other modules: their tables that belong to no form, read by the given SQL or the
-- module stand-ins, in their plainest form. Flags are 1 or 0 (as text).

-- Basic data: the freeze limits of customer FCUSTID (the kinds of bill it is frozen for, as text).
CREATE TABLE IF NOT EXISTS T_BD_CUSTOMEREXT (FCUSTID INTEGER, FFREEZELIMIT TEXT);

-- Finance: a link of bill FBILLID of form FFORMID to business voucher FVOUCHERID, FCANUNAUDIT 1
-- when the voucher may be dropped so that the bill may be un-audited.
CREATE TABLE IF NOT EXISTS T_FIN_BIZBILLVOUCHER (FFORMID TEXT, FBILLID INTEGER, FVOUCHERID INTEGER, FCANUNAUDIT TEXT);

-- Manufacturing: subcontract order lines (FSTATUS an Enu_MOREQ_Status name, FSUPPLYQTY what is still to come in),
-- their material lists (one per order line FSUBREQENTRYID) and list lines, and back-flush records
-- (FISRETURN 1 for a return) of bill FBILLID of form FFORMID.
CREATE TABLE IF NOT EXISTS T_SUB_REQORDERENTRY (FENTRYID INTEGER, FID INTEGER, FQTY DECIMAL, FSTOCKINQTY DECIMAL, FSUPPLYQTY DECIMAL, FSTATUS TEXT);
CREATE TABLE IF NOT EXISTS T_SUB_PPBOM (FID INTEGER, FBILLNO TEXT, FDOCUMENTSTATUS TEXT, FSUBREQENTRYID INTEGER);
CREATE TABLE IF NOT EXISTS T_SUB_PPBOMENTRY (FENTRYID INTEGER, FID INTEGER, FMUSTQTY DECIMAL, FPICKEDQTY DECIMAL, FCONSUMEQTY DECIMAL, FWIPQTY DECIMAL);
CREATE TABLE IF NOT EXISTS T_MFG_BACKFLUSH (FFORMID TEXT, FBILLID INTEGER, FISRETURN TEXT);
