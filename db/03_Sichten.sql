-- Views of the Alnolin database (T-SQL), loaded after the tables and the functions.
CREATE VIEW DMS_DokumentV AS
  SELECT ID, Bezeichnung, Kommentar, Username, Updatedatum, Mimetyp, CAST(ISNULL(DATALENGTH(Content), 0) AS bigint) AS Size FROM DMS_Dokument
GO
-- the rows of a bulk release (Sammelfreigabe): MaID is the tenant the release is settled for, MaNr the adviser's number
CREATE VIEW FreigabeVertraege AS
  SELECT v.ID AS VID, v.Kunden AS KID, ISNULL(v.Antragsnummer, '') AS ANr, v.Mandanten AS MaID, v.Policenummer AS PNr,
    ISNULL(dbo.Vollername(m.Vorname, m.Name), '') AS FDL, ISNULL(g.Name, '') AS Gesell, ISNULL(g.Nummer, '') AS GNr,
    ISNULL(dbo.Vollername(b.Vorname, b.Name), '') AS Betreuer, ISNULL(p.Sparte, '') AS Sparte,
    ISNULL(v.Beitrag, 0) * CASE v.Zahlweise WHEN 'M' THEN 12 WHEN 'V' THEN 4 WHEN 'H' THEN 2 ELSE 1 END AS Jahresbeitrag, ISNULL(b.Nummer, '') AS MaNr
  FROM Vertraege v
    LEFT JOIN Mitarbeiter m ON m.ID = v.Mitarbeiter
    LEFT JOIN Kunden k ON k.ID = v.Kunden
    LEFT JOIN Mitarbeiter b ON b.ID = k.Mitarbeiter
    LEFT JOIN Gesellschaften g ON g.ID = v.Gesellschaften
    LEFT JOIN Produkte p ON p.ID = v.Produkte
GO
