-- Functions and stored procedures of the Alnolin database (T-SQL) that the code calls but does not hold,
-- written from their callers in their plainest working form.

-- "Vorname Name", as Mitarbeiter.VollerName builds it (StrukturManager, FreigabeVertraege)
CREATE FUNCTION dbo.Vollername (@Vorname varchar(100), @Name varchar(100))
RETURNS varchar(201)
AS
BEGIN
  RETURN LTRIM(RTRIM(LTRIM(RTRIM(ISNULL(@Vorname, ''))) + ' ' + LTRIM(RTRIM(ISNULL(@Name, '')))))
END
GO
-- The next ID for a table from the counter in Tabellen (AgentaHelper.GetNewID); NULL when the table has no counter row
CREATE PROCEDURE dbo.GetNewID @Tabellenname varchar(100)
AS
BEGIN
  SET NOCOUNT ON
  UPDATE Tabellen SET MaxID = MaxID + 1 WHERE Name = @Tabellenname
  SELECT MaxID FROM Tabellen WHERE Name = @Tabellenname
END
GO
-- A new status for a contract from @GueltigAb on: the status valid then ends there, the new one is open-ended
-- (Vertrag.StatusSetzen, the status queue in Vertrag.StatusSetzen(IEnumerable<NeuerStatus>))
CREATE PROCEDURE dbo.NeuerStatus @VID numeric(18,0), @NeuerStatus varchar(100), @GueltigAb datetime, @Username varchar(100), @Bemerkung varchar(max)
AS
BEGIN
  SET NOCOUNT ON
  IF @GueltigAb IS NULL SET @GueltigAb = GETDATE()
  UPDATE Vertragsstatus SET GueltigBis = @GueltigAb WHERE Vertraege = @VID AND Datum <= @GueltigAb AND GueltigBis > @GueltigAb
  INSERT INTO Vertragsstatus (Vertraege, Status, Datum, GueltigBis, Username, Bemerkung)
  VALUES (@VID, @NeuerStatus, @GueltigAb, '99991231', @Username, @Bemerkung)
END
GO
-- Traffic light of a customer (KundenAnalyticsHelper.GetAmpel): 2 = a contract in force, 1 = applications only, 0 = neither;
-- no row for an unknown customer
CREATE PROCEDURE dbo.Ampel_GetStatus @KID numeric(18,0)
AS
BEGIN
  SET NOCOUNT ON
  SELECT CASE
      WHEN EXISTS (SELECT 1 FROM Vertraege v JOIN Vertragsstatus s ON s.Vertraege = v.ID AND GETDATE() BETWEEN s.Datum AND s.GueltigBis
                   JOIN Vertragsstati i ON i.Art = s.Status WHERE v.Kunden = k.ID AND i.Gruppe = 'Vertrag') THEN 2
      WHEN EXISTS (SELECT 1 FROM Vertraege v JOIN Vertragsstatus s ON s.Vertraege = v.ID AND GETDATE() BETWEEN s.Datum AND s.GueltigBis
                   JOIN Vertragsstati i ON i.Art = s.Status WHERE v.Kunden = k.ID AND i.Gruppe = 'Antrag') THEN 1
      ELSE 0 END AS Status
  FROM Kunden k WHERE k.ID = @KID
END
GO
-- The consultation records (Gespraechsprotokoll) of the last @Monate months for the customers of the employees in
-- @Mitarbeiter (IDs separated by commas), leaving out employees whose status is in @NegStatus (Mitarbeiter.GetGPX);
-- months counted as the release checks count a record's age (DATEDIFF(m, Datum, GETDATE()) <= months)
CREATE PROCEDURE dbo.GP21 @Mitarbeiter varchar(max), @Monate int, @NegStatus varchar(max)
AS
BEGIN
  SET NOCOUNT ON
  SELECT m.ID AS Mitarbeiter, dbo.Vollername(m.Vorname, m.Name) AS Name, m.Status, k.ID AS Kunde, k.Nummer AS Kundennummer,
    g.ID AS Gespraechsprotokoll, g.Datum, g.GespraechsArt
  FROM Gespraechsprotokoll g
    JOIN Kunden k ON k.ID = g.Kunden
    JOIN Mitarbeiter m ON m.ID = k.Mitarbeiter
  WHERE CHARINDEX(',' + CAST(CAST(m.ID AS bigint) AS varchar(20)) + ',', ',' + REPLACE(@Mitarbeiter, ' ', '') + ',') > 0
    AND DATEDIFF(m, g.Datum, GETDATE()) <= @Monate
    AND (ISNULL(@NegStatus, '') = '' OR CHARINDEX(',' + REPLACE(ISNULL(m.Status, ''), ' ', '') + ',', ',' + REPLACE(@NegStatus, ' ', '') + ',') = 0)
  ORDER BY m.ID, g.Datum DESC
END
GO
