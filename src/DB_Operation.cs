/*
 * Reads and writes the SQL Server tables used for sending invoices and for inquiring their status,
 * and keeps a success counter for each station in the current user's registry. Every query goes
 * through New_connection, which builds its connection string from the static Connection_info
 * values, so Read_Setting must fill them first. read_key also fills StationID from the database.
 * insert_TAXID creates a tbl_factor_info row and Sended_factor stores the send result on it.
 * Set_ask_result stores an inquiry answer against the row's send_refID.
 * Connection_info.operation_selector decides which factor_type and Send_type codes get written.
 */
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;

namespace samane_send2
{
    internal class DB_Operation
    {
       

        /// <summary>
        /// Builds a SQL-authentication connection from Connection_info but does not open it.
        /// Username and Password are trimmed, so they must not be null; Servername and Dbname go in
        /// unchanged. Callers either open the connection themselves or hand it to
        /// SqlDataAdapter.Fill, which opens and closes a closed connection on its own.
        /// </summary>
        public static SqlConnection New_connection( )
        {
            return new (@"Data Source = " + Connection_info.Servername + "; TrustServerCertificate=True; Persist Security Info = True; " + "Initial Catalog = " + Connection_info.Dbname + "; " + "User ID = " + Connection_info.Username.Trim() + "; " + "Password = " + Connection_info.Password.Trim() + @";");
        }

        /// <summary>
        /// Copies the first config row's shenase_maliyat into Connection_info.StationID, replacing
        /// the value from the settings file. An empty config table makes Rows[0] throw.
        /// </summary>
        public static void read_key()
        {
            SqlDataAdapter da = new("SELECT  [shenase_maliyat] FROM [dbo].[config] ", New_connection());

            DataTable Dt1 = new ();

            da.Fill(Dt1);


            Connection_info.StationID = Dt1.Rows[0]["shenase_maliyat"].ToString();

            System_Operation.releaseObject(da);
            System_Operation.releaseObject(Dt1);

        }


        /// <summary>
        /// Increments an integer in HKCU under Registry_path + StationID, stored in a value that is
        /// also named StationID. Nothing happens when that subkey is absent, so counting starts
        /// only once the key exists. A missing value converts to 0 and is written back as 1.
        /// </summary>
        public static void counter_plus()

        {



            RegistryKey rk_read = Registry.CurrentUser.OpenSubKey(Connection_info.Registry_path + Connection_info.StationID);
            if (rk_read != null)

            {

                int tedad = Convert.ToInt32(rk_read.GetValue(Connection_info.StationID));
                tedad++;
                // A second handle is opened with CreateSubKey because OpenSubKey without the
                // writable flag returns a read-only key.
                RegistryKey rk_write = Registry.CurrentUser.CreateSubKey(Connection_info.Registry_path + Connection_info.StationID);
                rk_write.SetValue(Connection_info.StationID, tedad);
                rk_read.Close();
                rk_write.Close();
            }


        }



        /// <summary>
        /// Returns true only when lic.DLL exists next to the executable and its first line equals
        /// HashPasword of StationID written twice. On a mismatch it shows an error box and calls
        /// Application.Exit. If the file is missing it returns false with no message, and an empty
        /// file makes the [0] index throw.
        /// </summary>
        public static bool check_trial()
        {
            bool trial = false;
            if (File.Exists(Path.Combine(Application.StartupPath, "lic.DLL")))
            {
                encrypt ec = new();
                string tr = ec.HashPasword(Connection_info.StationID + Connection_info.StationID);

				string trs = File.ReadLines(Path.Combine(Application.StartupPath, "lic.DLL")).ToList()[0];

				if (tr.Equals(trs))
				{ trial = true; }
				else
				{
					MessageBox.Show("دوره آزمایشی نرم افزار به پایان رسیده است و قادر به ارسال فاکتور نیست", "خطا در سامانه ارسال اطلاعات", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Application.Exit();
				}


			}


			return trial;
        }


        public static void Read_factor_data(out DataTable INFO_LIST_header, out DataTable INFO_LIST_details , string factorID)
        {

            INFO_LIST_header = new();



            using SqlConnection Trans_Conn = New_connection();
            using SqlCommand cmd = new("Select_factor_Data_header", Trans_Conn)
            {
                CommandType = CommandType.StoredProcedure
            };
            cmd.Parameters.Add("@factorID", SqlDbType.NVarChar).Value = factorID;
            cmd.Parameters.Add("@Selector", SqlDbType.Int).Value = Connection_info.operation_selector;




            Trans_Conn.Open();
            cmd.ExecuteNonQuery();
            using SqlDataReader reader = cmd.ExecuteReader();

            INFO_LIST_header.Load(reader);

            System_Operation.releaseObject(cmd);


            using SqlCommand cmd2 = new("Select_factor_Data_details", Trans_Conn)
            {
                CommandType = CommandType.StoredProcedure
            };
            cmd2.Parameters.Add("@factorID", SqlDbType.NVarChar).Value = factorID;
            cmd2.ExecuteNonQuery();
            using SqlDataReader reader2 = cmd2.ExecuteReader();
            INFO_LIST_details = new (); INFO_LIST_details.Load(reader2);

            Trans_Conn.Close();
            System_Operation.releaseObject(cmd2);
            System_Operation.releaseObject(Trans_Conn);

        }



        /// <summary>
        /// Returns the tbl_factor_info rows whose factor_type equals olgo and whose factor_header
        /// is among the values fnStringList2Table yields for factorID, with the newest ID first.
        /// The adapter opens and closes the connection itself during Fill.
        /// </summary>
        public static void Read_Sendinfo(out DataTable INFO_LIST, string factorID, int olgo)
        {


            SqlConnection Trans_Conn = New_connection();

            SqlDataAdapter da = new("SELECT * FROM [dbo].[tbl_factor_info] WHERE ( ( [factor_type] = " + olgo.ToString() + " ) AND    ([factor_header] IN (select * from [dbo].[fnStringList2Table] (@factorID)))) order by [ID] desc  ", Trans_Conn);
            // A null factorID is passed as an empty string, because SqlClient treats a null
            // parameter value as not supplied.
            da.SelectCommand.Parameters.AddWithValue("@factorID", factorID ?? string.Empty);

            INFO_LIST = new();
            da.Fill(INFO_LIST);

            System_Operation.releaseObject(da);
            System_Operation.releaseObject(Trans_Conn);

        }

        /// <summary>
        /// Writes an inquiry answer onto every tbl_factor_info row with the given send_refID and
        /// sets their Send_type to new_status. AskResult is tested with Equals after the update, so
        /// it must not be null. Only the exact, case-sensitive "SUCCESS" advances the registry
        /// counter, and that happens after the connection is closed.
        /// </summary>
        public static void Set_ask_result(string Ask_Status, string AskResult, string send_refID, int new_status, int factorID, int factor_info_id)
        {

            using SqlConnection Trans_Conn = New_connection();
            using SqlCommand cmd = new("update  dbo.tbl_factor_info  Set  Send_type = @Send_type ,dbo.tbl_factor_info.Ask_Status  = @AskStatus, dbo.tbl_factor_info.Ask_Result  = @AskResult where send_refID = @send_refID ", Trans_Conn);

            cmd.Parameters.AddWithValue("@Send_type", new_status);
            cmd.Parameters.AddWithValue("@AskStatus", Ask_Status);
            cmd.Parameters.AddWithValue("@AskResult", AskResult);

            cmd.Parameters.AddWithValue("@send_refID", send_refID);




            Trans_Conn.Open();
            cmd.ExecuteNonQuery();

            Trans_Conn.Close();
            if (AskResult.Equals("SUCCESS"))
            {

                counter_plus();

            }

        }


        /// <summary>
        /// Records a send result. With a positive info_ID it updates the rows for Hdr_info_ID and
        /// the current factor_type, skipping any whose ask_status is already SUCCESS (NULL counts
        /// as '0'), and clears Ask_Status and Ask_Result for the new reference. With zero or a
        /// negative info_ID it inserts a new row instead.
        /// </summary>
        public static void Sended_factor(int info_ID, int Hdr_info_ID, string taxID, string RefID, string Send_Status, int new_status)
        {


            using SqlConnection Trans_Conn = New_connection();
            if (info_ID > 0)
            {
                using SqlCommand cmd = new("UPDATE [dbo].[tbl_factor_info]  SET Send_type = @Send_type,  send_taxID  = @taxid ,send_refID  = @RefID,Send_Status  = @SendStatus ,Send_Result  = @send , Ask_Status = NULL , Ask_Result = NULL   where  ISNULL( ask_status,'0') <>'SUCCESS' AND  factor_type = " + Connection_info.operation_selector + " and factor_header = " + Hdr_info_ID, Trans_Conn);

                // Maps operations 1–4 to Send_type 24–27. For any other selector @Send_type is
                // never added, and running the statement throws because it references that
                // parameter.
                switch (Connection_info.operation_selector)
                {
                    case 1:
                        cmd.Parameters.AddWithValue("@Send_type", 24);
                        break;

                    case 2:
                        cmd.Parameters.AddWithValue("@Send_type", 25);
                        break;
                    case 3:
                        cmd.Parameters.AddWithValue("@Send_type", 26);
                        break;

                    case 4:
                        cmd.Parameters.AddWithValue("@Send_type", 27);
                        break;
                }


                cmd.Parameters.AddWithValue("@taxid", taxID);
                cmd.Parameters.AddWithValue("@RefID", RefID);
                cmd.Parameters.AddWithValue("@SendStatus", Send_Status);
                cmd.Parameters.AddWithValue("@Send", "ارسال شد");

                Trans_Conn.Open();
                cmd.ExecuteNonQuery();
                Trans_Conn.Close();
                System_Operation.releaseObject(cmd);



            }
            else
            {


                using SqlCommand Insertcmd = new("insert INTO [dbo].[tbl_factor_info] (Send_type,send_taxID,send_refID,Send_Status,Send_Result) values ( @Send_type,@taxid,@RefID,@SendStatus,@send) ", Trans_Conn);




                // Uses the same mapping of 1–4 to 24–27 as the update branch.
                switch (Connection_info.operation_selector)
                {
                    case 1:
                        Insertcmd.Parameters.AddWithValue("@Send_type", 24);
                        break;

                    case 2:
                        Insertcmd.Parameters.AddWithValue("@Send_type", 25);
                        break;
                    case 3:
                        Insertcmd.Parameters.AddWithValue("@Send_type", 26);
                        break;

                    case 4:
                        Insertcmd.Parameters.AddWithValue("@Send_type", 27);
                        break;
                }




                Insertcmd.Parameters.AddWithValue("@taxid", taxID);
                Insertcmd.Parameters.AddWithValue("@RefID", RefID);
                Insertcmd.Parameters.AddWithValue("@SendStatus", Send_Status);
                Insertcmd.Parameters.AddWithValue("@ID", info_ID);
                Insertcmd.Parameters.AddWithValue("@Send", "ارسال شد");


                Trans_Conn.Open();
                Insertcmd.ExecuteNonQuery();
                Trans_Conn.Close();
                System_Operation.releaseObject(Insertcmd);


            }
            System_Operation.releaseObject(Trans_Conn);
        }


        public static long serial_generator()
        {
            SqlConnection Trans_Conn = New_connection();


            SqlDataAdapter da = new("Delete From [dbo].[factor_serial] ;  " +
                " INSERT INTO [dbo].[factor_serial] ([rr]) VALUES  (null)  " +
                "select @@IDENTITY as serial", Trans_Conn);



            DataTable Dt1 = new DataTable();

            da.Fill(Dt1);  

            System_Operation.releaseObject(da);


            // @@IDENTITY comes back as a decimal, so it is converted to Int64 through its string
            // form.
            long serial = Convert.ToInt64(Dt1.Rows[0]["serial"].ToString());


            System_Operation.releaseObject(da);
            System_Operation.releaseObject(Dt1);
            System_Operation.releaseObject(Trans_Conn);

            return serial;
        }



        /// <summary>
        /// Stores a new tbl_factor_info row for invoice factorID and returns its identity in
        /// factor_info_ID. The same batch first deletes earlier rows for that header and
        /// factor_type whose tarikh differs and whose ask_status is neither SUCCESS nor
        /// IN_PROGRESS; NULL counts as '0', so those rows are deleted too. Rows with the same
        /// tarikh are kept, so calling again with an unchanged tarikh adds another row.
        /// </summary>
        public static void insert_TAXID(int factorID, string TaxID, out int factor_info_ID, string tarikh, int  olgo,int serial_number,long indatim)
        {


            SqlConnection Trans_Conn = New_connection();

            SqlDataAdapter da = new SqlDataAdapter("DELETE FROM [dbo].[tbl_factor_info] Where factor_header = @factor_header AND   factor_type = @factor_type AND tarikh <> @tarikh AND ((ISNULL([ask_status],'0') <>'SUCCESS') AND (ISNULL([ask_status],'0') <> 'IN_PROGRESS') ) ;  " +
                " INSERT INTO [dbo].[tbl_factor_info] ([send_taxID],[factor_type],[factor_header],[tarikh],[olgo],[serial_number],[indatim],[Send_type]) VALUES  (@send_taxID,@factor_type,@factor_header,@tarikh,@olgo,@serial_number,@indatim ,@Send_type)  " +
                "select @@IDENTITY as refrenceID", Trans_Conn);
            da.SelectCommand.Parameters.AddWithValue("@send_taxID",TaxID);

            da.SelectCommand.Parameters.AddWithValue("@factor_header", factorID);
            
            da.SelectCommand.Parameters.AddWithValue("@tarikh", tarikh);

            da.SelectCommand.Parameters.AddWithValue("@olgo", olgo);
            da.SelectCommand.Parameters.AddWithValue("@indatim", indatim);
            da.SelectCommand.Parameters.AddWithValue("@serial_number", serial_number);
            da.SelectCommand.Parameters.AddWithValue("@factor_type", Connection_info.operation_selector);


            // Sets the initial Send_type for each operation: 1→11, 2→18, 3→14, 4→16. Any other
            // selector leaves @Send_type undefined, and Fill throws.
            switch (Connection_info.operation_selector)
            {
                case 1:
                    da.SelectCommand.Parameters.AddWithValue("@Send_type", 11);
                    break;
                case 2:
                    da.SelectCommand.Parameters.AddWithValue("@Send_type", 18);
                    break;
                case 3:
                    da.SelectCommand.Parameters.AddWithValue("@Send_type", 14);
                    break;
                case 4:
                    da.SelectCommand.Parameters.AddWithValue("@Send_type", 16);
                    break;
            }

            DataTable Dt1 = new DataTable();

            da.Fill(Dt1);
            System_Operation.releaseObject(da);

            // Rows[0] holds the result of the SELECT @@IDENTITY that ends the batch, which is the
            // ID of the row just inserted.
            factor_info_ID = Convert.ToInt32(Dt1.Rows[0]["refrenceID"].ToString());


            System_Operation.releaseObject(da);
            System_Operation.releaseObject(Dt1);
            System_Operation.releaseObject(Trans_Conn);




        }
    }
}
