-- Schema of the Alnolin database (SQL Server, T-SQL): the tables and views that the code reads and writes.
-- Loaded in the tests through the SQL Server stand-in (stubs/SqlServerStandIn), split at GO lines.
-- IDs are numeric(18,0); most are handed out through Tabellen/GetNewID, the DMS tables count up themselves.

-- ID counters (GetNewID, AgentaHelper.NewId/NewNummer/UpdateTabellen)
CREATE TABLE Tabellen (ID numeric(18,0) PRIMARY KEY, Name varchar(100) NOT NULL UNIQUE, MaxID numeric(18,0) NOT NULL DEFAULT 0, MaxNummer varchar(50) NULL);
-- the counters of the commission tables (releases, payouts, incoming commission)
INSERT INTO Tabellen (ID, Name, MaxID) VALUES (1, 'Provisionseingang', 0);
INSERT INTO Tabellen (ID, Name, MaxID) VALUES (2, 'Provision', 0);
INSERT INTO Tabellen (ID, Name, MaxID) VALUES (3, 'GEProvision', 0);
GO
-- Tenants, users and permissions
CREATE TABLE Mandanten (ID numeric(18,0) PRIMARY KEY, Name varchar(200) NULL, Nummer varchar(50) NULL, Art varchar(50) NULL,
  Hauptkonto numeric(18,0) NULL, Holdingmandant numeric(18,0) NULL, Vertriebskonto numeric(18,0) NULL, Pauschempfaenger numeric(18,0) NULL,
  Umsatzsteuer bit NOT NULL DEFAULT 0, ZufuehrerVorgesetzt bit NOT NULL DEFAULT 0, ProvFuerAusgeschiedene bit NOT NULL DEFAULT 0,
  MaxProvProEH numeric(18,2) NULL, ProvFaktor float NULL, Logoname varchar(200) NULL, extranet varchar(200) NULL, NameKurz varchar(100) NULL,
  Strasse varchar(200) NULL, Hausnummer varchar(20) NULL, Postleitzahl varchar(10) NULL, Ort varchar(100) NULL, Telefon varchar(50) NULL,
  Fax varchar(50) NULL, EMail varchar(200) NULL, Abrechnungsbezeichnung varchar(200) NULL, AbrechnungEMail varchar(200) NULL,
  HelpDesk varchar(200) NULL, Sharepoint varchar(200) NULL, accaris bit NULL, DmsEmail varchar(200) NULL, SchadenBerechtigung int NOT NULL DEFAULT 0,
  DatenschutzMA numeric(18,0) NULL);
CREATE TABLE EinstellungenArten (ID numeric(18,0) PRIMARY KEY, Art varchar(100) NOT NULL);
CREATE TABLE MandantenEinstellungen (Mandanten numeric(18,0) NOT NULL, Art numeric(18,0) NOT NULL, Wert varchar(max) NULL);
CREATE TABLE Usernamen (ID numeric(18,0) PRIMARY KEY, MAID numeric(18,0) NULL, Username varchar(100) NOT NULL);
CREATE TABLE UserRollentypen (ID int PRIMARY KEY, Bezeichnung varchar(100) NULL);
-- the role types the code names (AgentaHelper.Rollentyp); the rights on products, companies and contract processes join them
INSERT INTO UserRollentypen (ID, Bezeichnung) VALUES (3, 'Geschaeftsfuehrung'), (10, 'Fachreferent'), (21, 'Geschaeftsleitung'), (22, 'Extranet'),
  (41, 'Innendienst'), (43, 'Provision'), (44, 'Login');
CREATE TABLE UserRollen (Usernamen numeric(18,0) NOT NULL, Rollentypen int NOT NULL, Mandanten numeric(18,0) NULL);
CREATE TABLE UserSettings (Usernamen numeric(18,0) NOT NULL, Setting varchar(50) NOT NULL, Value varchar(100) NULL);
CREATE TABLE Extranets (ID numeric(18,0) PRIMARY KEY, Mandantenid numeric(18,0) NULL);
GO
-- Employees
CREATE TABLE Mitarbeiter (ID numeric(18,0) PRIMARY KEY, Name varchar(100) NULL, Vorname varchar(100) NULL, Titel varchar(50) NULL, Nummer varchar(50) NULL,
  Eintrittsdatum datetime NULL, Austrittsdatum datetime NULL, IdentifikationsID varchar(50) NULL, Status varchar(20) NULL, Taetigkeit varchar(50) NULL,
  Ansprechkenner char(1) NULL, Postleitzahl varchar(10) NULL);
CREATE TABLE MAKommunikation (Mitarbeiter numeric(18,0) NOT NULL, Art varchar(50) NULL, Nummer varchar(200) NULL);
CREATE TABLE Mitarbeitermandant (Mitarbeiter numeric(18,0) NOT NULL, Mandant numeric(18,0) NOT NULL, Eintritt datetime NULL, Austritt datetime NULL, Abrechnung smallint NULL);
CREATE TABLE Mitarbeiterstrukt (Mitarbeiter numeric(18,0) NOT NULL, Vorgesetzter numeric(18,0) NOT NULL, Mandant numeric(18,0) NULL,
  Beginn datetime NULL, Ende datetime NULL, Direkt bit NOT NULL DEFAULT 0);
CREATE TABLE Mitarbeiterzusatz (Mitarbeiter numeric(18,0) NOT NULL, Art varchar(50) NOT NULL, Wert varchar(200) NULL);
CREATE TABLE Karriereplan (ID numeric(18,0) PRIMARY KEY, Mandanten numeric(18,0) NULL, SPTeilung bit NOT NULL DEFAULT 0);
CREATE TABLE Mitarbeiterstufe (Mitarbeiter numeric(18,0) NOT NULL, Karriereplan numeric(18,0) NOT NULL, Beginn datetime NULL, Ende datetime NULL);
CREATE TABLE Kleinunternehmer (Mitarbeiter numeric(18,0) NOT NULL, Seit datetime NOT NULL, Kleinunternehmer bit NOT NULL DEFAULT 0);
CREATE TABLE Zufuehrer (ZufuehrerID numeric(18,0) NOT NULL, Mitarbeiter numeric(18,0) NOT NULL, BezogenerID numeric(18,0) NULL, Prozent numeric(18,4) NULL,
  Beginn datetime NULL, Ende datetime NULL);
CREATE TABLE Direktvertraege (Gesellschaften numeric(18,0) NOT NULL, Mitarbeiter numeric(18,0) NOT NULL, Beginn datetime NULL, Ende datetime NULL,
  SP smallint NULL, Spartengruppe varchar(50) NULL, Mitarbeiternummer varchar(50) NULL);
-- Coordinates of a postcode (the employee proximity search, AgentaSuche)
CREATE TABLE Postleitzahlen (Postleitzahl varchar(10) PRIMARY KEY, Breitengrad float NOT NULL, Laengengrad float NOT NULL);
CREATE TABLE VornamenStatistik (Vorname varchar(100) NOT NULL, maennlich int NOT NULL DEFAULT 0, weiblich int NOT NULL DEFAULT 0);
GO
-- Customers and persons
CREATE TABLE Kunden (ID numeric(18,0) PRIMARY KEY, Nummer varchar(50) NULL, Strasse varchar(200) NULL, Hausnummer varchar(20) NULL, Postleitzahl varchar(10) NULL,
  Ort varchar(100) NULL, Erstkontakt datetime NULL, Typ int NULL, Mitarbeiter numeric(18,0) NULL, Mitarbeiter2 numeric(18,0) NULL, Geburtsdatum date NULL,
  Beruf varchar(100) NULL, SGIgnorieren bit NOT NULL DEFAULT 0, Person numeric(18,0) NULL);
CREATE TABLE Person (ID numeric(18,0) PRIMARY KEY, Name varchar(100) NULL, Vorname varchar(100) NULL, PersonArt int NULL, Kunden numeric(18,0) NULL,
  Geburtsdatum datetime NULL, Beruf varchar(100) NULL);
CREATE TABLE KundenPersonen (KundenID numeric(18,0) NOT NULL, PersonID numeric(18,0) NOT NULL);
CREATE TABLE Rechtsformen (ID numeric(18,0) PRIMARY KEY, Bezeichnung varchar(100) NULL, JuristischePerson bit NOT NULL DEFAULT 0);
CREATE TABLE Firmendetails (Kunden numeric(18,0) NOT NULL, Gesellschaftsform numeric(18,0) NULL);
CREATE TABLE KuKommunikation (Kunden numeric(18,0) NOT NULL, Art varchar(50) NULL, Nummer varchar(200) NULL);
CREATE TABLE Kundenbesuche (ID numeric(18,0) PRIMARY KEY, Kunden numeric(18,0) NOT NULL);
CREATE TABLE Einnahmen (ID numeric(18,0) PRIMARY KEY, Person numeric(18,0) NOT NULL);
CREATE TABLE Zusammenarbeit (Person numeric(18,0) NOT NULL, Dokumenttyp bigint NOT NULL DEFAULT 0);
CREATE TABLE Gespraechsprotokoll (ID numeric(18,0) PRIMARY KEY, Kunden numeric(18,0) NOT NULL, Datum datetime NULL, GespraechsArt int NULL);
CREATE TABLE BER_Beratung (ID numeric(18,0) PRIMARY KEY, Kunde numeric(18,0) NOT NULL);
CREATE TABLE BER_Termin (ID numeric(18,0) PRIMARY KEY, Beratung numeric(18,0) NOT NULL, Zeit datetime NULL);
GO
-- Companies, products, contracts
CREATE TABLE Gesellschaften (ID numeric(18,0) PRIMARY KEY, Nummer varchar(50) NULL, Name varchar(200) NULL, Art varchar(50) NULL,
  Kurzbezeichnung varchar(100) NULL, BaFinNummer varchar(20) NULL);
CREATE TABLE Sparten (Nummer varchar(20) PRIMARY KEY, Gruppe varchar(50) NULL);
CREATE TABLE Produkte (ID numeric(18,0) PRIMARY KEY, Gesellschaften numeric(18,0) NULL, Nummer varchar(50) NULL, langbezeichnung varchar(200) NULL,
  kurzbezeichnung varchar(100) NULL, tarif varchar(100) NULL, Sparte varchar(20) NULL, gueltig_ab datetime NULL, gueltig_bis datetime NULL,
  USt bit NOT NULL DEFAULT 0, WKN varchar(20) NULL, ISIN varchar(20) NULL);
CREATE TABLE Zahlweisen (Kurz char(1) PRIMARY KEY, Lang varchar(50) NULL);
-- the payment frequencies the code names (J the default, E a single premium, M/V/H in FreigabeVertraege)
INSERT INTO Zahlweisen (Kurz, Lang) VALUES ('J', 'jährlich'), ('H', 'halbjährlich'), ('V', 'vierteljährlich'), ('M', 'monatlich'), ('E', 'Einmalbeitrag');
CREATE TABLE Vertraege (ID numeric(18,0) PRIMARY KEY, Kunden numeric(18,0) NULL, Person numeric(18,0) NULL, Mandanten numeric(18,0) NULL,
  Mitarbeiter numeric(18,0) NULL, Mitarbeiter2 numeric(18,0) NULL, Produkte numeric(18,0) NULL, Gesellschaften numeric(18,0) NULL,
  Antragsnummer varchar(50) NULL, Policenummer varchar(50) NULL, Antragsdatum datetime NULL, Beginndatum datetime NULL, Endedatum datetime NULL,
  SPAbDatum datetime NULL, Beitrag numeric(18,2) NULL, Zahlweise char(1) NULL, Einheiten numeric(18,2) NULL, Vermittlerprozente numeric(18,4) NULL,
  Wertungssumme numeric(18,2) NULL, Bilanzengruppe varchar(50) NULL, GemeinsamVermittelt bit NOT NULL DEFAULT 0, Agenturnummer varchar(50) NULL,
  DV1trotzAV2 bit NOT NULL DEFAULT 0);
CREATE TABLE Vertragsstati (Art varchar(100) PRIMARY KEY, Gruppe varchar(50) NULL);
-- the statuses the code names in their groups (Ampel_GetStatus, BavHaushalte, CaldeNex's status filters join them)
INSERT INTO Vertragsstati (Art, Gruppe) VALUES ('Antrag', 'Antrag'), ('Vertrag', 'Vertrag');
CREATE TABLE Vertragsstatus (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Vertraege numeric(18,0) NOT NULL, Status varchar(100) NOT NULL,
  Datum datetime NOT NULL, GueltigBis datetime NOT NULL, Username varchar(100) NULL, Bemerkung varchar(max) NULL);
CREATE INDEX IX_Vertragsstatus_Vertraege ON Vertragsstatus (Vertraege, Datum);
CREATE TABLE SparteInvestment (Vertraege numeric(18,0) NOT NULL, WKN varchar(20) NULL);
CREATE TABLE VersLV (LebenVersId numeric(18,0) PRIMARY KEY, LV_PoliceRef numeric(18,0) NULL, LV_VersPerson numeric(18,0) NULL, LV_Foerderungsart varchar(50) NULL);
CREATE TABLE bAV (BAV_VPRef numeric(18,0) NOT NULL, BAV_Finanzierungdurch varchar(50) NULL);
CREATE TABLE SB_Schaden (ID numeric(18,0) PRIMARY KEY, Vertrag numeric(18,0) NULL);
CREATE TABLE Vertraegetermine (ID numeric(18,0) PRIMARY KEY, Vertraege numeric(18,0) NOT NULL);
CREATE TABLE Betreuungsgrund (Grund varchar(100) PRIMARY KEY, Gruppe varchar(50) NULL);
CREATE TABLE Nacharbeiten (ID numeric(18,0) PRIMARY KEY, Vertraege numeric(18,0) NOT NULL, Grund varchar(100) NULL, Datum datetime NULL,
  Erledigtdatum datetime NULL, ErledigTermin datetime NULL, NurInfo bit NULL);
-- formula constants per contract: one column per constant (the commission formulas name them, e.g. Beitrag)
CREATE TABLE VertragsKonstanten (VertragsID numeric(18,0) PRIMARY KEY, Beitrag numeric(18,2) NULL);
GO
-- Commissions
CREATE TABLE Provisionseingang (ID numeric(18,0) PRIMARY KEY, Vertraege numeric(18,0) NOT NULL, Art varchar(10) NULL, StornierteID numeric(18,0) NULL,
  Sollbetrag numeric(18,2) NULL, Istbetrag numeric(18,2) NULL, Team1 numeric(18,2) NULL, Team2 numeric(18,2) NULL, Override numeric(18,2) NULL,
  Faelligkeit datetime NULL, Freigabedatum datetime NULL, Abrechdatum datetime NULL, Stornoprozente numeric(18,4) NULL, Username varchar(100) NULL,
  Abrechnungsnummer numeric(18,0) NULL, Mandanten numeric(18,0) NULL, Einheiten numeric(18,2) NULL, Auftrag int NULL, Wiederinkraft bit NULL,
  Updatedatum datetime NOT NULL DEFAULT GETDATE());
-- Provision and GEProvision spell their columns as the settlement's bulk copies map them (SqlBulkCopy matches names case-sensitively)
CREATE TABLE Provision (id numeric(18,0) PRIMARY KEY, Vertrag numeric(18,0) NOT NULL, AbrechDatum datetime NULL, Mitarbeiter numeric(18,0) NULL,
  Brutto numeric(18,2) NULL, Stornores numeric(18,2) NULL, Netto numeric(18,2) NULL, Einheiten numeric(18,2) NULL, Art char(1) NULL,
  provisionsart varchar(10) NULL, abrechnungsart varchar(10) NULL, Mandanten numeric(18,0) NULL, GeldeingangMandant numeric(18,0) NULL,
  Provisionseingang numeric(18,0) NULL, Username varchar(100) NULL, Quelle numeric(18,0) NULL, Rolle int NULL, Umsatzsteuer numeric(18,2) NULL,
  Updatedatum datetime NOT NULL DEFAULT GETDATE());
CREATE TABLE GEProvision (ID numeric(18,0) PRIMARY KEY, Vertrag numeric(18,0) NOT NULL, Gesellschaften numeric(18,0) NULL, AbrechDatum datetime NULL,
  Art varchar(10) NULL, Betrag numeric(18,2) NULL, Username varchar(100) NULL, Mandanten numeric(18,0) NULL, GeldeingangMandant numeric(18,0) NULL,
  Provisionseingang numeric(18,0) NULL, Umsatzsteuer numeric(18,2) NULL, Updatedatum datetime NOT NULL DEFAULT GETDATE());
CREATE TABLE Provisionsabrechnung (ID int IDENTITY(1,1) PRIMARY KEY, Nummer numeric(18,0) NOT NULL, Datum datetime NULL, Updatedatum datetime NULL,
  Username varchar(100) NULL, Mandanten numeric(18,0) NOT NULL, Status varchar(20) NULL);
CREATE TABLE Provisionsabrechnungsarchiv (Abrechnungsdatum datetime NULL, Mandanten numeric(18,0) NULL, Abrechnungsnummer numeric(18,0) NULL);
CREATE TABLE Provisionsformel (ID numeric(18,0) PRIMARY KEY, Produkte numeric(18,0) NOT NULL, Mandanten numeric(18,0) NOT NULL, Provisionsart varchar(10) NOT NULL,
  Beginn datetime NULL, Ende datetime NULL, Stornoprozente numeric(18,4) NULL, Geldeingang numeric(18,0) NULL, Verteilungsart varchar(20) NULL,
  Vorlaufzeit int NULL, Eingang varchar(max) NULL, Ausgang varchar(max) NULL, Faktor varchar(max) NULL, FaktorDatum datetime NULL,
  Updatedatum datetime NOT NULL DEFAULT GETDATE());
CREATE TABLE Prozente (Prozent numeric(18,4) NULL, BPProzent numeric(18,4) NULL, Stornoreserve numeric(18,4) NULL, Mitarbeiter numeric(18,0) NULL,
  Produkt numeric(18,0) NULL, Stufe numeric(18,0) NULL, GueltigAb datetime NULL, GueltigBis datetime NULL, Mandanten numeric(18,0) NULL,
  Sparte varchar(20) NULL, Formel varchar(max) NULL, ProvArt varchar(10) NULL, Pauschal numeric(18,2) NULL, Spartengruppe varchar(50) NULL);
CREATE TABLE Provisionssammelfreigaben (ID int IDENTITY(1,1) PRIMARY KEY, Mandanten numeric(18,0) NULL, Titel varchar(200) NULL, Abfrage varchar(max) NULL,
  Art tinyint NOT NULL DEFAULT 0, Provisionsart varchar(10) NULL);
CREATE TABLE ProvImport (ID int IDENTITY(1,1) PRIMARY KEY, ImportTyp varchar(100) NOT NULL, Mandanten numeric(18,0) NULL, Konfiguration ntext NULL);
-- rules of the policy-number conversion per insurer (Vorverarbeitung.Konverter): regular expression and replacement, in their order
CREATE TABLE Konvertierung (ID int IDENTITY(1,1) PRIMARY KEY, Bereich varchar(50) NOT NULL, Bafin varchar(20) NOT NULL, Mandanten numeric(18,0) NULL,
  Sparte varchar(20) NULL, Umwandlung varchar(10) NOT NULL, Reihenfolge int NOT NULL DEFAULT 0, Muster varchar(200) NOT NULL, Ersetzung varchar(200) NULL);
GO
-- Documents (DMS)
CREATE TABLE DMS_Dokument (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Bezeichnung nvarchar(500) NULL, Content varbinary(max) NULL, Username nvarchar(100) NULL,
  Kommentar nvarchar(max) NULL, Hash varbinary(64) NULL, Mimetyp nvarchar(100) NULL, HatLogo bit NOT NULL DEFAULT 0, HatAdresse bit NOT NULL DEFAULT 0,
  HatKopf bit NOT NULL DEFAULT 0, Signiert tinyint NOT NULL DEFAULT 0, Komprimierungstyp varchar(10) NULL,
  Kennzeichen uniqueidentifier NOT NULL DEFAULT NEWID(), Updatedatum datetime NOT NULL DEFAULT GETDATE());
CREATE TABLE DMS_Relation (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Dokument numeric(18,0) NOT NULL, Relation nvarchar(100) NOT NULL, Pointer numeric(18,0) NULL,
  Bezeichnung nvarchar(500) NULL, Beschreibung nvarchar(max) NULL, Autor nvarchar(100) NULL, Erstellt datetime NOT NULL DEFAULT GETDATE(),
  Updatedatum datetime NOT NULL DEFAULT GETDATE(), GelesenAm datetime NULL, Dokumenttyp bigint NOT NULL DEFAULT 0,
  Kennzeichen uniqueidentifier NOT NULL DEFAULT NEWID());
CREATE INDEX IX_DMS_Relation_Relation ON DMS_Relation (Relation, Pointer);
CREATE TABLE DMS_Relationen (Relation nvarchar(100) PRIMARY KEY, Bezeichnung nvarchar(200) NULL, Tabelle nvarchar(100) NULL, Sortierung int NULL, GUILink nvarchar(500) NULL);
CREATE TABLE DMS_RelAss (Relation nvarchar(100) NOT NULL, Parent nvarchar(100) NOT NULL, ChildSql nvarchar(max) NULL);
CREATE TABLE DMS_Schlagwort (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Schlagwort nvarchar(50) NOT NULL);
CREATE TABLE DMS_SecCom (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, EMail nvarchar(200) NULL, GUID uniqueidentifier NOT NULL, Key_MFA varbinary(max) NULL,
  Salt nvarchar(200) NULL, TTL datetime NULL);
CREATE TABLE ExtranetMenue (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Extranet numeric(18,0) NULL, Menue numeric(18,0) NULL);
-- the relations the DMS itself makes: keywords, extranet menus, secure delivery
INSERT INTO DMS_Relationen (Relation, Bezeichnung, Tabelle, Sortierung) VALUES ('Schlagwort', 'Schlagwort', 'DMS_Schlagwort', 0);
INSERT INTO DMS_Relationen (Relation, Bezeichnung, Tabelle, Sortierung) VALUES ('DOKMENUE', 'Extranet-Menü', 'ExtranetMenue', 0);
INSERT INTO DMS_Relationen (Relation, Bezeichnung, Tabelle, Sortierung) VALUES ('DMS_SecCom', 'Sichere Kommunikation', 'DMS_SecCom', 0);
-- and the relations DBSpecial reads a conversation's signed documents through
INSERT INTO DMS_Relationen (Relation, Bezeichnung, Tabelle, Sortierung) VALUES ('Gespraechsprotokoll', 'Gesprächsprotokoll', 'Gespraechsprotokoll', 0),
  ('BER_Beratung', 'Beratung', 'BER_Beratung', 0), ('BER_Termin', 'Termin', 'BER_Termin', 0);
GO
-- Logging (NORDEREN DBLogger)
CREATE TABLE TRLog (ID numeric(18,0) IDENTITY(1,1) PRIMARY KEY, Task int NOT NULL, Zeit datetime NULL, Text nvarchar(max) NULL, AuthUser nvarchar(200) NULL,
  UserName nvarchar(200) NULL, VertragsID numeric(18,0) NULL, Produkt numeric(18,0) NULL);
GO
