/*
 * Allows only one processing run at a time, both inside this process and across database sessions.
 * A one-slot semaphore admits one caller here, and then a session-owned SQL Server application
 * lock on a fixed resource excludes other sessions. TryEnter returns null if either is already
 * held. Otherwise it returns a handle whose Dispose releases the SQL lock over the same connection
 * and then the semaphore.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace Alnolin.Abrechnung.Business
{
public static class AbrechnungsAusfuehrung
{
 private const string Ressource = "Abrechnung.Service:Datenverarbeitung";
 private static readonly SemaphoreSlim Prozess = new SemaphoreSlim(1, 1);
 public static IDisposable TryEnter(DbConnection connection)
 {
 var sperre = new Sperre(connection);
 // A zero timeout means a second caller gets null at once instead of waiting.
 if (!Prozess.Wait(0)) return null;
 try
 {
 using (DbCommand befehl = Befehl(connection,
 "DECLARE @Ergebnis int; EXEC @Ergebnis=sys.sp_getapplock @Resource=@Ressource, @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @Ergebnis;"))
 {
 // This is set before executing, so Dispose still attempts a release if ExecuteScalar throws; the
 // APPLOCK_MODE check there skips the release when no lock was granted.
 sperre.SqlFreigeben = true;
 int ergebnis = Convert.ToInt32(befehl.ExecuteScalar());
 if (ergebnis < 0) sperre.SqlFreigeben = false;
 // A result of -1 means another session holds the lock under the zero timeout, so the semaphore is
 // returned and null signals busy.
 if (ergebnis == -1)
 {
 sperre.Dispose();
 return null;
 }
 if (ergebnis < 0)
 throw new InvalidOperationException(string.Format("Die SQL-Ausführungssperre konnte nicht angefordert werden ({0}).", ergebnis));
 }
 return sperre;
 }
 catch(Exception fehler)
 {
 try{sperre.Dispose();}
 catch(Exception freigabe){throw new AggregateException("Ausführungssperre und anschließende Freigabe sind fehlgeschlagen.",fehler,freigabe);}
 throw;
 }
 }
 private static DbCommand Befehl(DbConnection connection, string sql)
 {
 DbCommand befehl = connection.CreateCommand();
 try
 {
 befehl.CommandText = sql;
 DbParameter parameter = befehl.CreateParameter();
 parameter.ParameterName = "@Ressource";
 parameter.DbType = DbType.String;
 parameter.Size = 255;
 parameter.Value = Ressource;
 befehl.Parameters.Add(parameter);
 return befehl;
 }
 catch
 {
 befehl.Dispose();
 throw;
 }
 }
 private sealed class Sperre : IDisposable
 {
 private DbConnection connection;
 internal bool SqlFreigeben;
 public Sperre(DbConnection connection) { this.connection = connection; }
 public void Dispose()
 {
 // The exchange lets only the first Dispose proceed, so the semaphore is released once.
 DbConnection threadConnection = Interlocked.Exchange(ref this.connection, null);
 if (threadConnection == null) return;
 try
 {
 if (SqlFreigeben && threadConnection.State == ConnectionState.Open)
 {
 using (DbCommand befehl = Befehl(threadConnection,
 "DECLARE @Ergebnis int=0; IF APPLOCK_MODE('public', @Ressource, 'Session') <> 'NoLock' EXEC @Ergebnis=sys.sp_releaseapplock @Resource=@Ressource, @LockOwner='Session'; SELECT @Ergebnis;"))
 {
 int ergebnis = Convert.ToInt32(befehl.ExecuteScalar());
 if (ergebnis < 0) throw new InvalidOperationException(string.Format("Die SQL-Ausführungssperre konnte nicht freigegeben werden ({0}).", ergebnis));
 }
 }
 }
 finally { Prozess.Release(); }
 }
 }
}
}
