-- The database of samane_send2 (SQL Server). stubs/SqlServer makes a new catalog from this file too.

CREATE TABLE [dbo].[config] (
    [shenase_maliyat] NVARCHAR(50) NULL
)
GO

CREATE TABLE [dbo].[factor_serial] (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [rr] NVARCHAR(50) NULL
)
GO

CREATE TABLE [dbo].[tbl_factor_info] (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [factor_header] INT NULL,
    [factor_type] INT NULL,
    [tarikh] NVARCHAR(10) NULL,
    [olgo] INT NULL,
    [serial_number] INT NULL,
    [indatim] BIGINT NULL,
    [send_taxID] NVARCHAR(22) NULL,
    [send_refID] NVARCHAR(50) NULL,
    [Send_type] INT NULL,
    [Send_Status] NVARCHAR(50) NULL,
    [Send_Result] NVARCHAR(100) NULL,
    [Ask_Status] NVARCHAR(50) NULL,
    [Ask_Result] NVARCHAR(4000) NULL
)
GO

-- The invoices that the accounting system keeps; tarikh is the Persian date yyyy/MM/dd.
CREATE TABLE [dbo].[tbl_factor_header] (
    [factorID] INT PRIMARY KEY,
    [tarikh] NVARCHAR(10) NOT NULL,
    [Inty] INT NULL, [Inp] INT NULL, [tins_self] NVARCHAR(50) NULL, [Tob] INT NULL, [Bid] NVARCHAR(50) NULL,
    [Tinb] NVARCHAR(50) NULL, [Sbc] NVARCHAR(50) NULL, [Bpc] NVARCHAR(50) NULL, [Bbc] NVARCHAR(50) NULL,
    [Bpn] NVARCHAR(50) NULL, [Scln] NVARCHAR(50) NULL, [Scc] NVARCHAR(50) NULL, [Crn] NVARCHAR(50) NULL,
    [bilid] NVARCHAR(50) NULL, [Tprdis] DECIMAL(18,2) NULL, [Tdis] DECIMAL(18,2) NULL, [Tadis] DECIMAL(18,2) NULL,
    [Tvam] DECIMAL(18,2) NULL, [Todam] DECIMAL(18,2) NULL, [Tbill] DECIMAL(18,2) NULL, [Setm] INT NULL,
    [Cap] DECIMAL(18,2) NULL, [Insp] DECIMAL(18,2) NULL, [Tvop] DECIMAL(18,2) NULL, [Tax17] DECIMAL(18,2) NULL
)
GO

CREATE TABLE [dbo].[tbl_factor_details] (
    [factor_no] INT NOT NULL,
    [Sstid] NVARCHAR(50) NULL, [Sstt] NVARCHAR(400) NULL, [Am] DECIMAL(18,4) NULL, [Mu] NVARCHAR(50) NULL,
    [Fee] DECIMAL(18,2) NULL, [Cut] NVARCHAR(10) NULL, [Prdis] DECIMAL(18,2) NULL, [Dis] DECIMAL(18,2) NULL,
    [Adis] DECIMAL(18,2) NULL, [Vra] DECIMAL(18,2) NULL, [Vam] DECIMAL(18,2) NULL, [Odt] NVARCHAR(50) NULL,
    [Odr] DECIMAL(18,2) NULL, [Odam] DECIMAL(18,2) NULL, [Olt] NVARCHAR(50) NULL, [Olr] DECIMAL(18,2) NULL,
    [Olam] DECIMAL(18,2) NULL, [Consfee] DECIMAL(18,2) NULL, [Spro] DECIMAL(18,2) NULL, [Bros] DECIMAL(18,2) NULL,
    [Tcpbs] DECIMAL(18,2) NULL, [Cop] DECIMAL(18,2) NULL, [Vop] DECIMAL(18,2) NULL, [Bsrn] NVARCHAR(50) NULL,
    [Tsstam] DECIMAL(18,2) NULL
)
GO

-- One row per ID of a comma-separated list such as '12,15'.
CREATE FUNCTION [dbo].[fnStringList2Table] (@List NVARCHAR(MAX))
RETURNS TABLE AS RETURN
(SELECT CAST([value] AS INT) AS [item] FROM OPENJSON(CONCAT('[', @List, ']')))
GO

-- The listed invoices, each with the tax ID of its newest unaccepted send of kind @Selector on the invoice's
-- date ('0' when there is none, so a changed date gets a new tax ID) and that send's row, and the tax ID of its
-- newest accepted send (for corrections, cancellations, returns).
CREATE PROCEDURE [dbo].[Select_factor_Data_header] @factorID NVARCHAR(MAX), @Selector INT
AS
SELECT h.*, ISNULL(u.[send_taxID], '0') AS [TAXID], u.[ID] AS [tbl_factor_info_ID],
    (SELECT i.[send_taxID] FROM [dbo].[tbl_factor_info] i WHERE i.[ID] =
        (SELECT MAX(j.[ID]) FROM [dbo].[tbl_factor_info] j WHERE j.[factor_header] = h.[factorID]
            AND j.[Ask_Status] = 'SUCCESS')) AS [Irtaxid]
FROM [dbo].[tbl_factor_header] h
LEFT JOIN [dbo].[tbl_factor_info] u ON u.[ID] =
    (SELECT MAX(j.[ID]) FROM [dbo].[tbl_factor_info] j WHERE j.[factor_header] = h.[factorID]
        AND j.[factor_type] = @Selector AND j.[tarikh] = h.[tarikh] AND ISNULL(j.[Ask_Status], '') <> 'SUCCESS')
WHERE h.[factorID] IN (SELECT [item] FROM [dbo].[fnStringList2Table](@factorID))
GO

CREATE PROCEDURE [dbo].[Select_factor_Data_details] @factorID NVARCHAR(MAX)
AS
SELECT d.* FROM [dbo].[tbl_factor_details] d
WHERE d.[factor_no] IN (SELECT [item] FROM [dbo].[fnStringList2Table](@factorID))
GO
