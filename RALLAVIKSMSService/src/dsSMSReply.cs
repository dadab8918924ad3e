/*
 * Builds an in-memory DataSet with a single SMSReply table of thirteen columns, the last being
 * SMS_SupplierId. The SMSReply property looks the table up by the name given to its base
 * constructor. AddSMSReplyRow fills a row by column position, so the column order, the parameter
 * order and its object array must stay in step.
 */
using System;
using System.Data;

namespace OPUSSMSService
{
    /// <summary>
    /// Typed DataSet for the SMSReply rows that the reply processing collects and stores.
    /// </summary>
    public class dsSMSReply : DataSet
    {
        public dsSMSReply()
        {
            DataSetName = "dsSMSReply";
            Tables.Add(new SMSReplyDataTable());
        }

        public SMSReplyDataTable SMSReply
        {
            get { return (SMSReplyDataTable)Tables["SMSReply"]; }
        }

        public class SMSReplyDataTable : DataTable
        {
            public SMSReplyDataTable() : base("SMSReply")
            {
                DataColumn id = Columns.Add("SMSReplyID", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                // New rows get ids counting down from -1: -1, -2, -3.
                id.AutoIncrementStep = -1;
                Columns.Add("PID", typeof(int));
                Columns.Add("Business_ID", typeof(int));
                Columns.Add("Mobile", typeof(string));
                Columns.Add("ReplyText", typeof(string));
                Columns.Add("Replied", typeof(DateTime));
                Columns.Add("Reg", typeof(DateTime));
                Columns.Add("ReadByUser", typeof(bool));
                Columns.Add("Status", typeof(short));
                Columns.Add("ExternalID", typeof(long));
                Columns.Add("RALLAVIKChrypto", typeof(byte[]));
                Columns.Add("CheckSum", typeof(long));
                Columns.Add("SMS_SupplierId", typeof(short));
                // With SMSReplyID as the key, adding a row whose id is already present throws a
                // ConstraintException.
                PrimaryKey = new DataColumn[] { id };
            }

            /// <summary>
            /// Clone and Copy of the table create it through this method, which keeps the cast in
            /// the SMSReply property valid for copies.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new SMSReplyDataTable();
            }

            public DataRow AddSMSReplyRow(int PID, int Business_ID, string Mobile, string ReplyText, DateTime Replied,
                DateTime Reg, bool ReadByUser, short Status, long ExternalID, byte[] RALLAVIKChrypto, long CheckSum,
                short SMS_SupplierId)
            {
                DataRow row = NewRow();
                // The leading null lets SMSReplyID take its auto-increment value, and a null
                // RALLAVIKChrypto is stored as DBNull.
                row.ItemArray = new object[] { null, PID, Business_ID, Mobile, ReplyText, Replied, Reg, ReadByUser,
                    Status, ExternalID, (object)RALLAVIKChrypto ?? DBNull.Value, CheckSum, SMS_SupplierId };
                Rows.Add(row);
                return row;
            }
        }
    }
}
