/*
 * Moves invoices between a local database and the tax service through the TaxApiService singleton,
 * alongside helpers for Persian dates, COM release and cleaning database cell text. Both public
 * workflows read comma-joined IDs from ID.DLL in the startup folder and call GetToken to
 * initialise the service, returning early when GetToken yields null. Send_factor builds one
 * InvoiceDto from each header row and its matching body rows, creating and storing a tax ID first
 * when the row has none. It then sends the invoice and records the returned reference number with
 * a send status code. estelam asks the service about stored reference IDs and writes each reported
 * status, its message and a numeric code back through DB_Operation, counting successes in the
 * registry; olgo picks the code within each status group.
 */
namespace samane_send2
{
    using System;
    using System.Globalization;

    using System.Collections.Generic;
    
    using System.Linq;
    
    using TaxCollectData.Library;
    using TaxCollectData.Library.Business;
    using TaxCollectData.Library.Dto.Config;
    using TaxCollectData.Library.Dto.Content;
    using TaxCollectData.Library.Dto.Transfer;
    using TaxCollectData.Library.Dto.Properties;
    using TaxCollectData.Library.Enums;
    using System.Data;
    using System.IO;
    using Microsoft.Win32;
    using System.Windows.Forms;

    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds no fields of its own: shared state lives in Connection_info and in the TaxApiService
    /// singleton that GetToken initialises.
    /// </summary>
    internal class System_Operation
    {



        /// <summary>
        /// Reads the Persian year, month and day of the given DateTime and pads month and day to
        /// two digits, leaving the year unpadded; Persian year 1402, month 7, day 5 gives
        /// "1402/07/05".
        /// </summary>
        public static string Persian_calendar(DateTime tarikh_miladi)
        {
            PersianCalendar pc = new PersianCalendar();
            string gun;
            if (pc.GetDayOfMonth(tarikh_miladi) < 10)
            {
                gun = "0" + pc.GetDayOfMonth(tarikh_miladi).ToString();
            }
            else
            {
                gun = pc.GetDayOfMonth(tarikh_miladi).ToString();
            }

            string ay;
            if (pc.GetMonth(tarikh_miladi) < 10)
            {
                ay = "0" + pc.GetMonth(tarikh_miladi).ToString();
            }
            else
            {
                ay = pc.GetMonth(tarikh_miladi).ToString();
            }
            return (pc.GetYear(tarikh_miladi) + "/" + ay + "/" + gun);
        }

        /// <summary>
        /// Any exception from ReleaseComObject is swallowed, and GC.Collect in finally runs on
        /// every call, whether the release succeeded or not.
        /// </summary>
        public static void releaseObject(object obj)
        {

            try
            {
                Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch
            {
                obj = null;
            }
            finally
            {
                GC.Collect();
            }
        }


        /// <summary>
        /// Returns null for blank text or for the word "null" in any letter case. Any other input
        /// comes back as given. t must not be null; database cells arrive as their ToString() text.
        /// </summary>
        public static string ISNULLthennull(string t)
        {
            string ret = null;
            int length = t.Trim().Length;

            if (t.ToLower().Equals("null") == false && length > 0)
                ret = t;

            return ret;
        }

        /// <summary>
        /// Blank text, the word null in any case, or no argument all give "0"; any other text is
        /// lowercased and kept. Callers feed the result to Convert.ToInt32 or Convert.ToDecimal,
        /// which parse with the current culture.
        /// </summary>
        public static string ISNULLthenZero(string t = "")
        {
            string ret = "0";
            int length = t.Trim().Length;

            t = t.ToLower();
            if (length != 0 && t.Equals("null") == false)
                ret = t;
            // Dots become slashes and are kept only if the current culture parses the slash form.
            // "12.5" turns into "12/5", and if Convert.ToDecimal rejects that it throws and the
            // dot returns, giving "12.5". Text that is not a number, such as "abc", comes back
            // unchanged.
            ret = ret.Replace('.', '/');
            if (ret.Equals("0") == false)
            {
                try
                {
                    Convert.ToDecimal(ret);
                }
                catch
                {
                    ret = ret.Replace('/', '.');
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null after showing the exception in a message box, so any failure in Init,
        /// GetServerInformation or RequestToken is reported here rather than thrown. Both callers
        /// in this class only test the result for null.
        /// </summary>
        private static TokenModel GetToken()
        {
            TokenModel token = null;
            try
            {
                // Configures the singleton with the station ID, a PKCS#8 signing key read from
                // key.DLL in the startup folder, a standalone client type and the API URL. This
                // must run before TaxApis or TaxIdGenerator are used, and it is repeated on every
                // GetToken call.
                TaxApiService.Instance.Init(Connection_info.StationID, new Pkcs8SignatoryConfig(Path.Combine(Application.StartupPath, "key.DLL"), null), new NormalProperties(ClientType.StandAlone, ""), Connection_info.Api_url, null, null);
                TaxApiService.Instance.TaxApis.GetServerInformation();
                token = TaxApiService.Instance.TaxApis.RequestToken();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ارتباط با سامانه با مشکل مواجه شد" + Environment.NewLine + ex.Message + Environment.NewLine + ex.InnerException);


            }
            return token;
        }

        /// <summary>
        /// Joins every line of the file with commas, untrimmed, so lines "12", "" and "15" give
        /// "12,,15" and an empty file gives an empty string. File.ReadLines throws if the file is
        /// missing, and neither caller catches that.
        /// </summary>
        private static string read_ID_list(string fname)
        {
            var readText = File.ReadLines(fname).ToList();
            List<string> header_id = new List<string>();
            for (int i = 0; i < readText.Count; i++)
            {
                header_id.Add(readText[i]);
            }

            string id_list = string.Join(",", header_id);
            return (id_list);
        }


        /// <summary>
        /// olgo selects which status code of each group is written: 2, 3 and 4 have their own
        /// codes, and any other value, 1 included, takes the group's base code. No exception is
        /// caught here, so one failing row stops the rows after it.
        /// </summary>
        public static void estelam(int olgo)
        {

            DataTable dt;
            // The database read happens before the token check, so it runs even when the service
            // cannot be reached.
            DB_Operation.Read_Sendinfo(out dt, read_ID_list(Path.Combine(Application.StartupPath, "ID.DLL")), olgo);

            int tbl_factor_info_ID = 0, factorID = 0;

            if (GetToken() == null)
            {
                return;
            }
            string send_refID = "";
            foreach (DataRow row in dt.Rows)
            {
                send_refID = row["send_refID"].ToString().Trim();
                factorID = Convert.ToInt32(row["factor_header"].ToString());
                tbl_factor_info_ID = Convert.ToInt32(row["ID"].ToString());
                // Each row is inquired on its own with a one-element list, and every item returned
                // is handled and written below.
                var result = TaxApiService.Instance.TaxApis.InquiryByReferenceId(new List<string> { send_refID });


                foreach (var item in result)
                {

                    // The base group is olgo 1 to 20, 3 to 21, 4 to 22, 2 to 23. It stays in force
                    // for PENDING, keeping the waiting text as well.
                    var Sended_status = 20;

                    if (olgo == 2)
                    {
                        Sended_status = 23;
                    }
                    if (olgo == 3)
                    {
                        Sended_status = 21;
                    }
                    if (olgo == 4)
                    {
                        Sended_status = 22;
                    }
                    var ask_result = "درانتظار پردازش";
                    // NOT_FOUND writes 36 whatever olgo is.
                    if (item.Status == "NOT_FOUND")
                    {
                        ask_result = "یافت نشد";

                        Sended_status = 36;
                    }
                    else if (item.Status == "FAILED")
                    {
                        // FAILED stores the service message but falls back to the same 20–23 codes
                        // as the base group.
                        ask_result = item.Data.ToString();
                        Sended_status = 20;

                        if (olgo == 2)
                        {
                            Sended_status = 23;
                        }
                        if (olgo == 3)
                        {
                            Sended_status = 21;
                        }
                        if (olgo == 4)
                        {
                            Sended_status = 22;
                        }
                    }
                    else if (item.Status == "IN_PROGRESS")
                    {
                        // IN_PROGRESS moves to the 32–35 group and keeps the default waiting text
                        // as its message.
                        Sended_status = 32;
                        if (olgo == 2)
                        {
                            Sended_status = 35;
                        }
                        if (olgo == 3)
                        {
                            Sended_status = 33;
                        }
                        if (olgo == 4)
                        {
                            Sended_status = 34;
                        }
                    }
                    else if (item.Status == "SUCCESS")
                    {
                        ask_result = item.Data.ToString();
                        // SUCCESS uses 28–31, in the same olgo order as the other groups, so olgo
                        // 3 gives 29 and olgo 2 gives 31.
                        Sended_status = 28;

                        if (olgo == 2)
                        {
                            Sended_status = 31;
                        }

                        if (olgo == 3)
                        {
                            Sended_status = 29;
                        }
                        if (olgo == 4)
                        {
                            Sended_status = 30;
                        }

                       // The accepted-invoice count lives under the current user's key
                       // Registry_path+StationID, in a value named after the station. Every SUCCESS result
                       // read here adds one to the stored value.
                       RegistryKey count = Registry.CurrentUser.CreateSubKey(Connection_info.Registry_path + Connection_info.StationID);
                        // A missing value reads as 0, so the first success stores 1. The new total
                        // is also kept in Connection_info.counter.
                        Connection_info.counter = Convert.ToInt32(count.GetValue(Connection_info.StationID, 0)) + 1;
                        count.SetValue(Connection_info.StationID, Connection_info.counter);
                        count.Close();

                    }
                    else if (item.Status == "PENDING")
                    {

                    }
                    else
                    {
                        // Any status not named above takes the service message and the 32–35
                        // group, the same codes as IN_PROGRESS.
                        ask_result = item.Data.ToString();
                        Sended_status = 32;
                        if (olgo == 2)
                        {
                            Sended_status = 35;
                        }
                        if (olgo == 3)
                        {
                            Sended_status = 33;
                        }
                        if (olgo == 4)
                        {
                            Sended_status = 34;
                        }
                    }

                    // Cuts the message from the first "warning" onward.
                    if (ask_result.IndexOf("warning") >= 0)
                    {
                        ask_result = ask_result.Remove(ask_result.IndexOf("warning"));

                    }
                    // Commas in the message become underscores, so "a,b" is stored as "a_b"; the
                    // raw status text goes in unchanged.
                    DB_Operation.Set_ask_result(item.Status, ask_result.Replace(',', '_'), send_refID, Sended_status, factorID, tbl_factor_info_ID) ;

                }
            }


        }

        /// <summary>
        /// Parses a "year/month/day" Persian date into a DateTime at midnight. Selector 2 adds two
        /// days and any other value leaves the date as is. DateTimeOffset treats the
        /// unspecified-kind value as local time, so the result is Unix milliseconds for local
        /// midnight. Fewer than three parts or non-numeric parts throw.
        /// </summary>
        private static long get_indatim(string Factor_DATE, int selector)
        {
            string[] str_Factor_DATE = Factor_DATE.Split('/');

            DateTime dt = new DateTime(Convert.ToInt32(str_Factor_DATE[0]), Convert.ToInt32(str_Factor_DATE[1]), Convert.ToInt32(str_Factor_DATE[2]), (new PersianCalendar()));

            if (selector == 2)
                dt = dt.AddDays(2);
            DateTimeOffset dateTimeOffset = new DateTimeOffset(dt);

            return dateTimeOffset.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Today's Persian date as "year/MM/dd", with month and day padded to two digits and the
        /// year unpadded.
        /// </summary>
        private static string persian_date()
        {
            PersianCalendar pc = new PersianCalendar();
            var d = DateTime.Now;
            int year = pc.GetYear(d);
            int month = pc.GetMonth(d);
            int day = pc.GetDayOfMonth(d);
            return string.Format("{0}/{1:00}/{2:00}", year, month, day);
        }

        /// <summary>
        /// Draws a new serial, builds the tax ID from the station ID, that serial and the invoice
        /// date, and stores it through insert_TAXID, which returns factor_info_ID.
        /// </summary>
        private static void Get_taxID(int factorID, string Factor_DATE, out long Serial_number, out string TaxID, out int factor_info_ID, int olgo, long indatim)
        {
            Serial_number = 0;
            string[] str_Factor_DATE = Factor_DATE.Split('/');

            // The date is parsed the same way as in get_indatim, and GenerateTaxId needs the
            // service already initialised by GetToken.
            DateTime dt = new DateTime(Convert.ToInt32(str_Factor_DATE[0]), Convert.ToInt32(str_Factor_DATE[1]), Convert.ToInt32(str_Factor_DATE[2]), (new PersianCalendar()));


            Serial_number = DB_Operation.serial_generator();
            TaxID = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(Connection_info.StationID, Serial_number, dt);

            // The serial is narrowed to int here, so a serial above Int32.MaxValue throws
            // OverflowException before the row is stored.
            DB_Operation.insert_TAXID(factorID, TaxID, out factor_info_ID, Factor_DATE, olgo, Convert.ToInt32(Serial_number), indatim);
        }



        /// <summary>
        /// The olgo selector comes from Connection_info rather than a parameter. Each header runs
        /// inside its own try, so a failing invoice shows its message and the loop moves on to the
        /// next one.
        /// </summary>
        public static void Send_factor()
        {

            int olgo = Connection_info.operation_selector;


            if (GetToken() == null)
            {
                return;
            }
            string id_list = read_ID_list(Path.Combine(Application.StartupPath, "ID.DLL"));

            // استخراج اطلاعات هدر و بدنه فاکتورهای موردنظر

            DB_Operation.Read_factor_data(out DataTable dt_header_process, out DataTable dt_body_process, id_list);


            foreach (DataRow header_row in dt_header_process.Rows)
            {
                try
                {
                    // Both timestamps come from the same tarikh: Indati2m is local midnight two
                    // days after Indatim.
                    long indati2m = get_indatim(header_row["tarikh"].ToString(), 2);
                    long indatim = get_indatim(header_row["tarikh"].ToString(), 1);


                    int factor_info_ID = 0;
                    int factor_ID = 0;
                    long serial_factor = 0;
                    string tax_id = header_row["TAXID"].ToString();
                    string Irtaxid = null;
                    // Irtaxid is read only for selectors above 1 and is sent as null otherwise.
                    if (olgo > 1)
                    {
                        Irtaxid = header_row["Irtaxid"].ToString();

                    }


                    // A TAXID of "0" marks a header with no tax ID yet: a fresh serial is drawn for
                    // it. A stored tax ID keeps the serial it carries (hex digits 12 to 21) as Inno.
                    if ((tax_id.Equals("0")))
                    {
                        // The olgo argument of Get_taxID receives this row's Inp value, not the
                        // operation selector.
                        Get_taxID(Convert.ToInt32(header_row["factorID"].ToString()), header_row["tarikh"].ToString(), out serial_factor, out tax_id, out factor_info_ID, Convert.ToInt32(ISNULLthenZero(header_row["Inp"].ToString())), indatim);
                    }
                    else
                    {
                        // Base 16 parsing reads the ten characters starting at index 11, and a
                        // stored ID shorter than 21 characters throws.
                        serial_factor = Convert.ToInt64(tax_id.Substring(11, 10), 16);
                        factor_info_ID = Convert.ToInt32(header_row["tbl_factor_info_ID"].ToString());
                    }
                    
                    factor_ID = Convert.ToInt32(header_row["factorID"].ToString());
                    // Send codes run in olgo order: 1 to 24, 2 to 25, 3 to 26, 4 to 27, which is
                    // not the order used by the inquiry groups in estelam.
                    var Sended_status = 24;

                    if (olgo == 2)
                    {
                        Sended_status = 25;
                    }
                    if (olgo == 3)
                    {
                        Sended_status = 26;
                    }
                    if (olgo == 4)
                    {
                        Sended_status = 27;
                    }



                    // Inno is the serial in uppercase hex padded to ten digits, so serial 255
                    // gives "00000000FF". Text fields pass through ISNULLthennull and numeric
                    // fields through ISNULLthenZero before conversion.
                    InvoiceHeaderDto inv_header = new InvoiceHeaderDto
                    {
                        Inty = Convert.ToInt32(ISNULLthenZero(header_row["Inty"].ToString())),
                        Indatim = indatim,
                        Indati2m = indati2m,
                        Inno = serial_factor.ToString("X").PadLeft(10, '0'),
                        Taxid = tax_id,
                        Irtaxid = Irtaxid,
                        Inp = Convert.ToInt32(ISNULLthenZero(header_row["Inp"].ToString())),
                        Ins = olgo,
                        Tins = ISNULLthennull(header_row["tins_self"].ToString()),
                        Tob = Convert.ToInt32(ISNULLthenZero(header_row["Tob"].ToString())),
                        Bid = ISNULLthennull(header_row["Bid"].ToString()),
                        Tinb = ISNULLthennull(header_row["Tinb"].ToString()),
                        Sbc = ISNULLthennull(header_row["Sbc"].ToString()),
                        Bpc = ISNULLthennull(header_row["Bpc"].ToString()),
                        Bbc = ISNULLthennull(header_row["Bbc"].ToString()),
                        Bpn = ISNULLthennull(header_row["Bpn"].ToString()),
                        Scln = ISNULLthennull(header_row["Scln"].ToString()),
                        Scc = ISNULLthennull(header_row["Scc"].ToString()),
                        Crn = ISNULLthennull(header_row["Crn"].ToString()),
                        Billid = ISNULLthennull(header_row["bilid"].ToString()),
                        Tprdis = Convert.ToDecimal(ISNULLthenZero(header_row["Tprdis"].ToString())),
                        Tdis = Convert.ToDecimal(ISNULLthenZero(header_row["Tdis"].ToString())),
                        Tadis = Convert.ToDecimal(ISNULLthenZero(header_row["Tadis"].ToString())),
                        Tvam = Convert.ToDecimal(ISNULLthenZero(header_row["Tvam"].ToString())),
                        Todam = Convert.ToDecimal(ISNULLthenZero(header_row["Todam"].ToString())),
                        Tbill = Convert.ToDecimal(ISNULLthenZero(header_row["Tbill"].ToString())),
                        Setm = Convert.ToInt32(ISNULLthenZero(header_row["Setm"].ToString())),
                        Cap = Convert.ToDecimal(ISNULLthenZero(header_row["Cap"].ToString())),
                        Insp = Convert.ToDecimal(ISNULLthenZero(header_row["Insp"].ToString())),
                        Tvop = Convert.ToDecimal(ISNULLthenZero(header_row["Tvop"].ToString())),
                        Tax17 = Convert.ToDecimal(ISNULLthenZero(header_row["Tax17"].ToString()))
                    };

                    // Body rows are matched on factor_no equal to the header's factorID.
                    // Field<int> throws if factor_no is DBNull, and a header with no matching rows
                    // is sent with an empty body.
                    var result = from myRow in dt_body_process.AsEnumerable()
                                 where myRow.Field<int>("factor_no") ==
                                     Convert.ToInt32(ISNULLthenZero(header_row["factorID"].ToString()))
                                 select myRow;

                    // AsDataView throws PlatformNotSupportedException under Mono: the rows are read from result itself.
                    List<InvoiceBodyDto> inv_body = new List<InvoiceBodyDto>();
                    foreach (DataRow row in result)
                    {
                        // Blank or "null" text cells become null and blank numeric cells become 0,
                        // just as for the header.
                        InvoiceBodyDto addrow = new InvoiceBodyDto
                        {
                            Sstid = ISNULLthennull(row["Sstid"].ToString()),
                            Sstt = ISNULLthennull(row["Sstt"].ToString()),
                            Am = Convert.ToDecimal(ISNULLthenZero(row["Am"].ToString())),
                            Mu = ISNULLthennull(row["Mu"].ToString()),
                            Fee = Convert.ToDecimal(ISNULLthenZero(row["Fee"].ToString())),
                            Cut = ISNULLthennull(row["Cut"].ToString()),
                            Prdis = Convert.ToDecimal(ISNULLthenZero(row["Prdis"].ToString())),
                            Dis = Convert.ToDecimal(ISNULLthenZero(row["Dis"].ToString())),
                            Adis = Convert.ToDecimal(ISNULLthenZero(row["Adis"].ToString())),
                            Vra = Convert.ToDecimal(ISNULLthenZero(row["Vra"].ToString())),
                            Vam = Convert.ToDecimal(ISNULLthenZero(row["Vam"].ToString())),
                            Odt = ISNULLthennull(row["Odt"].ToString()),
                            Odr = Convert.ToDecimal(ISNULLthenZero(row["Odr"].ToString())),
                            Odam = Convert.ToDecimal(ISNULLthenZero(row["Odam"].ToString())),
                            Olt = ISNULLthennull(row["Olt"].ToString()),
                            Olr = Convert.ToDecimal(ISNULLthenZero(row["Olr"].ToString())),
                            Olam = Convert.ToDecimal(ISNULLthenZero(row["Olam"].ToString())),
                            Consfee = Convert.ToDecimal(ISNULLthenZero(row["Consfee"].ToString())),
                            Spro = Convert.ToDecimal(ISNULLthenZero(row["Spro"].ToString())),
                            Bros = Convert.ToDecimal(ISNULLthenZero(row["Bros"].ToString())),
                            Tcpbs = Convert.ToDecimal(ISNULLthenZero(row["Tcpbs"].ToString())),
                            Cop = Convert.ToDecimal(ISNULLthenZero(row["Cop"].ToString())),
                            Vop = Convert.ToDecimal(ISNULLthenZero(row["Vop"].ToString())),
                            Bsrn = ISNULLthennull(row["Bsrn"].ToString()),
                            Tsstam = Convert.ToDecimal(ISNULLthenZero(row["Tsstam"].ToString()))
                        };
                        inv_body.Add(addrow);
                    }
                    // Every send call carries exactly one invoice.
                    var inv_list = new List<InvoiceDto>
                    {
                        new InvoiceDto
                        {
                            Header = inv_header,
                            Body = inv_body
                        }
                    };

                    // Get_taxID has already stored the tax ID before this call, so a send that
                    // throws leaves that stored row in place. First() throws when the response
                    // holds no result.
                    PacketResponse result_send = TaxApiService.Instance.TaxApis.SendInvoices(inv_list, null).Body.Result.First();

                    string send_refID = result_send.ReferenceNumber;

                    // The service's reference number is stored with the literal text "Success" and
                    // the 24–27 send code.
                    DB_Operation.Sended_factor(factor_info_ID, factor_ID, tax_id, send_refID, "Success" , Sended_status);
                   
                }
                catch (Exception ex)
                {
                    // Only ex.Message is shown, and the remaining headers are still processed.
                    MessageBox.Show(ex.Message);

                }
            }
        }
    }
}
