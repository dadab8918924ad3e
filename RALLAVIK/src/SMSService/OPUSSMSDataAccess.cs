/*
 * Reads and writes SQL Server SMS, SMSReply and SMSSettings rows through ADO.NET DataSets for an
 * SMS processing service. The Get methods fill a new DataSet whose result sets are renamed by
 * table mappings, so callers find them as SMS or SMSSettings. The write methods push a caller's
 * changed rows back through a SqlDataAdapter that has only one command set, and UpdateSMSToBase
 * and InsertSMSReplyToBase read computed columns back into those rows. Each database method opens
 * its own connection from a connection string and wraps its single database call in the same retry
 * loop. A client timeout is logged and retried until TimeoutTries attempts are used, and any other
 * SqlException goes straight to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using RALLAVIK.SMSServiceClient;
using RALLAVIK.SMSServiceClient.ConfigurationNs;

namespace RALLAVIK.SMSService
{
	/// <summary>
	/// ExecuteSQL and GetSingleData are instance methods, so they need an object made with the
	/// empty constructor; every other member is static.
	/// </summary>
	internal class OPUSSMSDataAccess
	{
		public OPUSSMSDataAccess()
		{
		}


		/// <summary>
		/// Used as SqlCommand.CommandTimeout, which is in seconds, so each attempt may wait up to
		/// 3000 s, that is 50 minutes, before the -2 timeout is raised.
		/// </summary>
		static short _timeoutSeconds = 3000;
		static short TimeoutSeconds
		{
			get { return _timeoutSeconds; }
		}

		/// <summary>
		/// Counts attempts, not retries: loopCounter is raised before each call and checked after a
		/// timeout. Attempts 1 to 4 log and try again, and the fifth timeout logs and throws
		/// SystemException.
		/// </summary>
		static byte _timeoutTries = 5;
		static byte TimeoutTries
		{
			get { return _timeoutTries; }
		}

		/// <summary>
		/// One shared instance writes the timeout log entries of every method, static or not.
		/// </summary>
		static GeneralFunctions _generalFunctions = new GeneralFunctions();

		#region Get BLOCKED DATA
		/// <summary>
		/// Returns, as table SMS of a new DataSet, the rows whose Receiver equals msisdn and whose
		/// ExternalID equals timestamp. A null msisdn is sent as an empty string, so it matches
		/// only rows with an empty Receiver and never rows where Receiver is NULL.
		/// </summary>
		internal static DataSet GetSMSByCondition(string connString, string msisdn, long timestamp)
		{
			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			SqlDataAdapter SqlAdap = new SqlDataAdapter(@"Select * from SMS WHERE Receiver = @Receiver AND ExternalID = @ExternalID", SqlConn);
			SqlAdap.SelectCommand.Parameters.AddWithValue("@Receiver", (object)msisdn ?? string.Empty);
			SqlAdap.SelectCommand.Parameters.AddWithValue("@ExternalID", timestamp);

			// The connection is opened before Fill, so Fill leaves it open between retries instead
			// of opening and closing it on each attempt.
			SqlConn.Open();

			// Fill names the first result set Table; this mapping stores it as SMS, so callers
			// read dsGetBaseData.Tables["SMS"].
			SqlAdap.TableMappings.Add("Table", "SMS");

			SqlAdap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			// On success, break leaves the loop. A timeout falls through to another pass, and
			// every other outcome escapes the loop by a throw.
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					// SqlException number -2 is the client-side command timeout, and only that
					// case is retried. Any other SQL error is passed on to the caller.
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetSMSByCondition");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			// The using declaration disposes the connection when the method ends on any path; this
			// Close runs only after a successful Fill.
			SqlConn.Close();

			return dsGetBaseData;
		}
		#endregion


		#region Get SMS
		/// <summary>
		/// Returns SMS rows still in status 1 or 32 whose Expire lies in the past, counted by
		/// datediff in whole seconds. A row whose Expire is the current second gives 0 and is not
		/// yet included.
		/// </summary>
		internal static DataSet GetExpiredSMSFromDataBase(string connString)
		{
			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// The checksum covers the same columns as the one UpdateSMSToBase reads back, but the
			// literal 64 stands where Status would be. It therefore equals that read-back value
			// once Status is 64 and no other listed column has changed.
			SqlDataAdapter Adap = new SqlDataAdapter(@"Select CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent,Received, 64, Receiver, Sender, Message, ReceivedText,ExternalID, InfoText, MessageLabel, MessageText) as checksum ,
														SMSID, Received,STATUS,RALLAVIKChrypto,Business_ID from SMS WHERE Status in (1,32) AND datediff(ss, expire , GetDate()) > 0", SqlConn);

			SqlConn.Open();

			Adap.TableMappings.Add("Table", "SMS");

			Adap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					Adap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetExpiredSMSFromDataBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsGetBaseData;
		}

		/// <summary>
		/// Returns status-2 SMS rows that require a reply and have at least one SMSReply from the
		/// same number (Receiver = Mobile). That reply's Replied time must fall 0 to 20160 minutes
		/// after Sent; 24 * 14 * 60 = 20160, which is 14 days.
		/// </summary>
		internal static DataSet GetAnsweredSMSFromDataBase(string connString)
		{
			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// The Received column here is the latest Replied of any reply from that mobile, not
			// only of one inside the 14-day window. The checksum puts that value in the Received
			// slot and the literal 4 in the Status slot. The IN over a DISTINCT subquery yields
			// one row per SMS even when several replies match.
			SqlDataAdapter SqlAdap = new SqlDataAdapter(@"Select CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent,(Select  max(Replied) from SMSReply where SMS.Receiver = Mobile), 4, Receiver, Sender, Message, ReceivedText,ExternalID, InfoText, MessageLabel, MessageText) as checksum ,
														SMSID, STATUS,RALLAVIKChrypto,Business_ID,(Select max(Replied) from SMSReply where SMS.Receiver = Mobile) as Received from SMS 
														WHERE SMSID IN (Select DISTINCT SMSID from SMS,SMSReply WHERE SMS.Receiver = Mobile AND DateDiff(n, SMS.Sent,SMSReply.Replied) between 0 and 24 * 14 * 60 AND SMS.Status = 2 and RequiresReply = 1)"
														, SqlConn);

			SqlConn.Open();

			SqlAdap.TableMappings.Add("Table", "SMS");

			SqlAdap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetAnsweredSMSFromDataBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsGetBaseData;
		}

		/// <summary>
		/// Return all SMS in database with status New (1) or ReSent (32) and current time > Scheduled
		/// </summary>
		/// <param name="connString"></param>
		/// <returns></returns>
		internal static DataSet GetSMSFromDataBase(string connString)
		{
			// This event log is written only when opening the connection fails; timeouts are
			// logged through _generalFunctions instead.
			EventLog objLog = new EventLog();
			objLog.Source = "OPUSSMSService";

			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// The single command text holds two SELECT statements, so Fill gets two result sets.
			// The first is the settings rows with UseSMS set, each with an empty EnChrypted column
			// added. The second is the SMS rows in status 1 or 32 whose Scheduled to Expire
			// interval contains the server's current time.
			SqlDataAdapter SqlAdap =
				new SqlDataAdapter(@"Select *, '' as EnChrypted from SMSSettings where UseSMS <> 0 " +
				" Select SMS.* from SMS WHERE Status in (1,32) AND GETDATE() BETWEEN Scheduled AND Expire", SqlConn);
			try
			{
				SqlConn.Open();
			}
			catch (Exception ex)
			{
				// Logs event id 1016 under source OPUSSMSService, then rethrows, so the caller
				// still sees the open failure.
				objLog.WriteEntry("Init processing", EventLogEntryType.Error, 1016);
				throw ex;
			}

			// Fill names the result sets Table and Table1 in order of the SELECT statements, so
			// these two mappings depend on the settings query coming first.
			SqlAdap.TableMappings.Add("Table", "SMSSettings");
			SqlAdap.TableMappings.Add("Table1", "SMS");

			SqlAdap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsGetBaseData;
		}
		/// <summary>
		/// Return all SMS in database with status New (1) or ReSent (32) and Scheduled between sundayTom(true, false) - sundayTom
		/// </summary>
		/// <param name="connString"></param>
		/// <param name="sundayTom"></param>
		/// <returns></returns>
		internal static DataSet GetSMSFromDataBase(string connString, DateTime sundayTom)
		{
			//Fetch the time from sundayTom
			String sundayTomMidnight = new System.DateTime(sundayTom.Year, sundayTom.Month, sundayTom.Day, 0, 0, 0, 0).ToString("s");
			// Both bounds use the sortable yyyy-MM-ddTHH:mm:ss form without fractions. For a
			// sundayTom at 14:30:15, the window runs from 00:00:00 to 14:30:15 of that same day,
			// with both ends included by BETWEEN.
			String timeToTry = sundayTom.ToString("s");

			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// The extra OR branch adds status 1 or 32 rows scheduled inside that window even when
			// GETDATE() lies outside their Scheduled to Expire interval. A row matching both
			// branches appears once, since both sit in one WHERE clause.
			SqlDataAdapter SqlAdap = new SqlDataAdapter(@"Select *, '' as EnChrypted from SMSSettings where UseSMS <> 0 " +
				" Select SMS.* from SMS WHERE (Status in (1,32) AND GETDATE() BETWEEN Scheduled AND Expire)" +
				"OR (Status in (1,32) AND Scheduled BETWEEN '" + sundayTomMidnight + "' AND '" + timeToTry + "')", SqlConn);

			SqlConn.Open();

			SqlAdap.TableMappings.Add("Table", "SMSSettings");
			SqlAdap.TableMappings.Add("Table1", "SMS");

			SqlAdap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsGetBaseData;
		}

		/// <summary>
		/// Works like the one-day overload with a second window for saturdayTom. Each window runs
		/// from midnight of its own date to its own time, and both are joined by OR to the
		/// current-time condition.
		/// </summary>
		internal static DataSet GetSMSFromDataBase(string connString, DateTime saturdayTom, DateTime sundayTom)
		{
			//Fetch the time from saturdayTom/sundayTom
			String saturdayTomMidnight = new System.DateTime(saturdayTom.Year, saturdayTom.Month, saturdayTom.Day, 0, 0, 0, 0).ToString("s");
			String timeSaturday = saturdayTom.ToString("s");
			String sundayTomMidnight = new System.DateTime(sundayTom.Year, sundayTom.Month, sundayTom.Day, 0, 0, 0, 0).ToString("s");
			String timeSunday = sundayTom.ToString("s");

			DataSet dsGetBaseData = new DataSet();

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			SqlDataAdapter SqlAdap = new SqlDataAdapter(@"Select *, '' as EnChrypted from SMSSettings where UseSMS <> 0 " +
				" Select SMS.* from SMS WHERE (Status in (1,32) AND GETDATE() BETWEEN Scheduled AND Expire)" +
				"OR (Status in (1,32) AND Scheduled BETWEEN '" + saturdayTomMidnight + "' AND '" + timeSaturday + "')" +
				"OR (Status in (1,32) AND Scheduled BETWEEN '" + sundayTomMidnight + "' AND '" + timeSunday + "')", SqlConn);

			SqlConn.Open();

			SqlAdap.TableMappings.Add("Table", "SMSSettings");
			SqlAdap.TableMappings.Add("Table1", "SMS");

			SqlAdap.SelectCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Fill(dsGetBaseData);
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsGetBaseData;
		}
		#endregion


		#region WRITE
		/// <summary>
		/// Sends every Modified row of the SMS table through UpdateCommand. The table must hold no
		/// Added or Deleted rows, since no InsertCommand or DeleteCommand is set and Update would
		/// throw for them.
		/// </summary>
		internal static DataSet UpdateSMSToBase(string connString, DataSet dsToUse)
		{

			String strCommand;
			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// After each UPDATE, the batch selects the row's new CHECKSUM, this time with the real
			// Status. FirstReturnedRecord copies that column into the DataRow, so the caller's
			// checksum column reflects what was just written.
			strCommand = "Update SMS Set MessageLabel = @MessageLabel,Status = @Status,MessageText = @MessageText,Sent = @Sent,ExternalID = @ExternalID,Received = @Received,ReceivedText = @ReceivedText " +
				"WHERE SMSID = @SMSID Select CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent,Received, Status, Receiver, Sender, Message, ReceivedText,ExternalID, InfoText, MessageLabel, MessageText) as checksum from SMS WHERE SMSID = @SMSID";

			SqlDataAdapter SqlAdap = new SqlDataAdapter();
			SqlConn.Open();
			SqlAdap.UpdateCommand = new SqlCommand(strCommand, SqlConn);
			// Each parameter is bound to a source column, so for each row Update fills it from the
			// current value of the same-named DataRow column.
			SqlAdap.UpdateCommand.Parameters.Add("@SMSID", SqlDbType.Int, 0, "SMSID");
			SqlAdap.UpdateCommand.Parameters.Add("@MessageLabel", SqlDbType.NVarChar, 50, "MessageLabel");
			SqlAdap.UpdateCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
			SqlAdap.UpdateCommand.Parameters.Add("@MessageText", SqlDbType.NVarChar, 50, "MessageText");
			SqlAdap.UpdateCommand.Parameters.Add("@ReceivedText", SqlDbType.NVarChar, 200, "ReceivedText");
			// SmallDateTime keeps minutes only, so Sent and Received are stored rounded to the
			// nearest minute.
			SqlAdap.UpdateCommand.Parameters.Add("@Sent", SqlDbType.SmallDateTime, 0, "Sent");
			SqlAdap.UpdateCommand.Parameters.Add("@Received", SqlDbType.SmallDateTime, 0, "Received");
			SqlAdap.UpdateCommand.Parameters.Add("@ExternalID", SqlDbType.BigInt, 0, "ExternalID");
			SqlAdap.UpdateCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
			SqlAdap.UpdateCommand.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					// Update accepts each row once it is written, so after a timeout the next
					// attempt resends only rows still marked Modified.
					SqlAdap.Update(dsToUse, "SMS");
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in UpdateSMSToBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			// The rows were changed in place, so this is the caller's own DataSet, now with
			// refreshed checksums and accepted changes.
			return dsToUse;
		}

		/// <summary>
		/// Inserts each Added row of the SMSReply table and returns the same typed DataSet. Only
		/// Added rows can pass, since only InsertCommand is set, and Update would throw for
		/// Modified or Deleted rows.
		/// </summary>
		internal static dsSMSReply InsertSMSReplyToBase(string connString, dsSMSReply dsToUse)
		{

			String strCommand;

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// A row is inserted only when no SMSReply already has its ExternalID. The SELECT then
			// returns the new SMSReplyID from @@Identity, a checksum, and the Business_ID and PID
			// of the SMS most recently sent to the same Mobile. FirstReturnedRecord writes these
			// into the DataRow. When the ExternalID already exists, the INSERT and SELECT are both
			// skipped.
			strCommand = @"IF (SELECT Count(*) from SMSReply where ExternalID = @ExternalID) = 0 BEGIN INSERT INTO SMSReply([Mobile], [ReplyText], [Replied], [Reg], [ReadByUser], [Status], [ExternalID]) VALUES(@Mobile,@ReplyText,@Replied, @Reg,@ReadByUser,@Status,@ExternalID) Select [SMSReplyID], (Select top 1 Business_ID from SMS where Receiver = @Mobile order by sent desc) as Business_ID, (Select top 1 PID from SMS where Receiver = @Mobile order by sent desc) as PID, [Mobile], [ReplyText], [Replied], [Reg], [ReadByUser], [Status], [ExternalID], [RallavikChrypto], CHECKSUM(Mobile, ReplyText, Replied, Reg, ReadByUser, Status, ExternalID) as checksum from SMSReply Where SMSReplyID = @@Identity END";


			SqlDataAdapter SqlAdap = new SqlDataAdapter();
			SqlConn.Open();
			SqlAdap.InsertCommand = new SqlCommand(strCommand, SqlConn);
			SqlAdap.InsertCommand.Parameters.Add("@Mobile", SqlDbType.NVarChar, 13, "Mobile");
			SqlAdap.InsertCommand.Parameters.Add("@ReplyText", SqlDbType.NVarChar, 200, "ReplyText");
			// Replied and Reg are SmallDateTime, so they are stored to the minute.
			SqlAdap.InsertCommand.Parameters.Add("@Replied", SqlDbType.SmallDateTime, 0, "Replied");
			SqlAdap.InsertCommand.Parameters.Add("@Reg", SqlDbType.SmallDateTime, 0, "Reg");
			SqlAdap.InsertCommand.Parameters.Add("@ReadByUser", SqlDbType.Bit, 0, "ReadByUser");
			SqlAdap.InsertCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
			SqlAdap.InsertCommand.Parameters.Add("@ExternalID", SqlDbType.BigInt, 0, "ExternalID");
			SqlAdap.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
			SqlAdap.InsertCommand.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Update(dsToUse, "SMSReply");
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in InsertSMSReplyToBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();

			return dsToUse;
		}

		/// <summary>
		/// Writes PID, Business_ID and the RALLAVIKChrypto blob for each Modified SMSReply row,
		/// keyed by SMSReplyID. For inserted replies, InsertSMSReplyToBase reads that key back into
		/// the row.
		/// </summary>
		internal static void UpdateSMSReplyToBase(string connString, dsSMSReply dsToUse)
		{

			String strCommand;

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			// This updates only the link fields and the RALLAVIKChrypto blob. UpdateRowSource.None
			// means nothing is read back into the row.
			strCommand = "Update SMSReply Set PID = @PID, Business_ID = @Business_ID,RALLAVIKChrypto = @RALLAVIKChrypto where SMSReplyID = @SMSReplyID";


			SqlDataAdapter SqlAdap = new SqlDataAdapter();
			SqlConn.Open();
			SqlAdap.UpdateCommand = new SqlCommand(strCommand, SqlConn);
			SqlAdap.UpdateCommand.Parameters.Add("@SMSReplyID", SqlDbType.Int, 0, "SMSReplyID");
			SqlAdap.UpdateCommand.Parameters.Add("@Business_ID", SqlDbType.Int, 0, "Business_ID");
			SqlAdap.UpdateCommand.Parameters.Add("@PID", SqlDbType.Int, 0, "PID");
			// Image with size 0 lets the parameter size follow the blob value, so the whole byte
			// array is sent.
			SqlAdap.UpdateCommand.Parameters.Add("@RALLAVIKChrypto", SqlDbType.Image, 0, "RALLAVIKChrypto");
			SqlAdap.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
			SqlAdap.UpdateCommand.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Update(dsToUse, "SMSReply");
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in UpdateSMSReplyToBase");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();
		}

		/// <summary>
		/// Writes the processing fields of each Modified SMSSettings row back by SMSSettingsID.
		/// These are the rows the GetSMSFromDataBase overloads load as table SMSSettings; their
		/// added EnChrypted column is not written.
		/// </summary>
		internal static void UpdateSMSSettings(string connString, DataSet dsToUse)
		{
			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			String strCommand = "Update SMSSettings Set ProcessTime = @ProcessTime,NoOfSentSMS = @NoOfSentSMS, FromDate = @FromDate,ProcessResult = @ProcessResult,Blocked = @Blocked,GWprocessTime = @GWProcessTime,GWFailTime = @GWFailTime where SMSSettingsID = @SMSSettingsID";

			SqlDataAdapter SqlAdap = new SqlDataAdapter();
			SqlConn.Open();
			SqlAdap.UpdateCommand = new SqlCommand(strCommand, SqlConn);
			SqlAdap.UpdateCommand.Parameters.Add("@SMSSettingsID", SqlDbType.Int, 0, "SMSSettingsID");
			SqlAdap.UpdateCommand.Parameters.Add("@ProcessTime", SqlDbType.SmallDateTime, 0, "ProcessTime");
			SqlAdap.UpdateCommand.Parameters.Add("@NoOfSentSMS", SqlDbType.Int, 0, "NoOfSentSMS");
			SqlAdap.UpdateCommand.Parameters.Add("@FromDate", SqlDbType.SmallDateTime, 0, "FromDate");
			SqlAdap.UpdateCommand.Parameters.Add("@Blocked", SqlDbType.Bit, 0, "Blocked");
			SqlAdap.UpdateCommand.Parameters.Add("@ProcessResult", SqlDbType.NVarChar, 50, "ProcessResult");
			// GWProcessTime and GWFailTime are sent as DateTime and keep fractions of a second.
			// ProcessTime and FromDate are SmallDateTime and keep whole minutes.
			SqlAdap.UpdateCommand.Parameters.Add("@GWProcessTime", SqlDbType.DateTime, 0, "GWProcessTime");
			SqlAdap.UpdateCommand.Parameters.Add("@GWFailTime", SqlDbType.DateTime, 0, "GWFailTime");
			// The command text returns no rows, so nothing is copied back; the rows are only
			// accepted after they are written.
			SqlAdap.UpdateCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
			SqlAdap.UpdateCommand.CommandTimeout = TimeoutSeconds;
			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Update(dsToUse, "SMSSettings");
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in UpdateSMSSettings");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();
		}

		/// <summary>
		/// Status and Received are written together with RALLAVIKChrypto. Every other column of the SMS
		/// row is left untouched.
		/// </summary>
		internal static void UpdateSMSChrypto(string connString, DataSet dsToUse)
		{
			String strCommand;

			using SqlConnection SqlConn = new SqlConnection();
			SqlConn.ConnectionString = connString;

			strCommand = "Update SMS Set RALLAVIKChrypto = @RALLAVIKChrypto, Status = @Status,Received = @Received " +
				" WHERE SMSID = @SMSID";


			SqlDataAdapter SqlAdap = new SqlDataAdapter();
			SqlConn.Open();

			SqlAdap.UpdateCommand = new SqlCommand(strCommand, SqlConn);
			// Rows are matched by the SMSID of each DataRow. Update skips rows that are not
			// Modified.
			SqlAdap.UpdateCommand.Parameters.Add("@SMSID", SqlDbType.Int, 0, "SMSID");
			SqlAdap.UpdateCommand.Parameters.Add("@RALLAVIKChrypto", SqlDbType.Image, 0, "RALLAVIKChrypto");
			SqlAdap.UpdateCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
			SqlAdap.UpdateCommand.Parameters.Add("@Received", SqlDbType.SmallDateTime, 0, "Received");

			SqlAdap.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
			SqlAdap.UpdateCommand.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					SqlAdap.Update(dsToUse, "SMS");
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in UpdateSMSChrypto");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}
			SqlConn.Close();
		}


		/// <summary>
		/// This returns the affected-row count from ExecuteNonQuery. A non-timeout SQL error is
		/// passed on to the caller.
		/// </summary>
		internal int ExecuteSQL(string connString, string sqlString)
		{
			// The result is ExecuteNonQuery's value, which is -1 when the batch holds only
			// statements that report no row count, such as DDL.
			int ant = 0;
			bool openedConnection = false;


			SqlCommand command = new SqlCommand();
			using SqlConnection _conn = new SqlConnection();
			_conn.ConnectionString = connString;
			// A new SqlConnection is always Closed here, so on every call it is opened and
			// openedConnection becomes true.
			if (_conn.State == System.Data.ConnectionState.Closed)
			{
				_conn.Open();
				openedConnection = true;
			}

			//COMMAND
			command.CommandType = System.Data.CommandType.Text;
			command.Connection = _conn;
			// sqlString runs as one text batch without parameters.
			command.CommandText = sqlString;
			command.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					ant = command.ExecuteNonQuery();
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in ExecuteSQL");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}

			if (openedConnection)
				_conn.Close();

			return ant;
		}

		/// <summary>
		/// Returns the first column of the first row of the first result set, or the boxed int 0
		/// when there is no row. A database NULL comes back as DBNull.Value, since only a C# null
		/// leads to the 0.
		/// </summary>
		internal object GetSingleData(string connString, string sqlString)
		{
			object val = null;
			bool openedConnection = false;

			SqlCommand command = new SqlCommand();
			SqlDataReader _myDR = null;
			using SqlConnection _conn = new SqlConnection();
			_conn.ConnectionString = connString;
			if (_conn.State == System.Data.ConnectionState.Closed)
			{
				_conn.Open();
				openedConnection = true;
			}

			//COMMAND
			command.Connection = _conn;
			command.CommandText = sqlString;
			command.CommandTimeout = TimeoutSeconds;

			int loopCounter = 0;
			while (true)
			{
				try
				{
					loopCounter++;
					_myDR = command.ExecuteReader();
					break;
				}
				catch (SqlException ex)
				{
					if (ex.Number == -2)
					{
						//Timeout
						_generalFunctions.WriteEventLog("Timeout in GetSingleData");
						if (loopCounter >= TimeoutTries)
							throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
					}
					else
						throw;
				}
			}

			// The break makes this loop act as an if: at most one Read and one value.
			while (_myDR.Read())
			{
				val = _myDR.GetValue(0);
				break;
			}

			_myDR.Close();

			if (openedConnection)
				_conn.Close();

			// For SELECT COUNT(*) on an empty table, the reader still has one row holding 0. A
			// query returning no rows ends with val still null and returns int 0 as well.
			if (val != null)
				return val;
			return 0;
		}
		#endregion
		/// <summary>
		/// Builds a SQL Server authentication string from the configured database and server. When
		/// Username is null, empty or whitespace, both user name and password are replaced by
		/// values decoded from the two fixed Base64 constants, even if a Password was configured.
		/// </summary>
		internal static string GetConnectionString(DatabaseConfiguration dbSetting)
		{
			var userName = dbSetting.Username;
			var password = dbSetting.Password;

			if (string.IsNullOrWhiteSpace(userName))
			{
				userName = DecodeFrom64("VVNFUk5BTUU=");
				password = DecodeFrom64("UEFTU1dPUkQ=");
			}

			// The values are inserted as given under the Initial Catalog, Data Source, User ID and
			// Pwd keys.
			return string.Format("Initial Catalog={0};Data Source={1};User ID={2};Pwd={3}", dbSetting.Database, dbSetting.Server, userName, password);
		}

		/// <summary>
		/// Turns a Base64 string into text by reading its bytes as UTF-8, which gives the same
		/// result as Encoding.UTF8.GetString. Malformed input makes Convert.FromBase64String throw
		/// FormatException.
		/// </summary>
		private static string DecodeFrom64(string encodedData)
		{
			UTF8Encoding encoder = new UTF8Encoding();
			Decoder utf8Decode = encoder.GetDecoder();
			byte[] todecode_byte = Convert.FromBase64String(encodedData);
			// Counting the characters first sizes the array exactly, so the string built from it
			// has no trailing padding.
			int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
			char[] decoded_char = new char[charCount];
			utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
			string result = new String(decoded_char);
			return result;
		}
	}
}
