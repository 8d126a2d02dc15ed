/*
 * Holds process-wide static settings that the database, registry and send code share: SQL
 * connection details, the station identifier, the key file, the API address, the registry root and
 * the chosen operation.
 */
namespace samane_send2;

internal class Connection_info
{
    
	public static string Servername { get; set; } = null;
	public static string Username { get; set; } = null;
	public static string Password { get; set; } = null;
	public static string Dbname { get; set; } = null;



	public static string StationID { get; set; } = null;
	public static string Key_file { get; set; } = null;
	public static string Api_url { get; set; } = "https://tp.tax.gov.ir/req/api/";




	public static string Registry_path { get; set; } = @"SOFTWARE\";
	public static int counter { get; set; } = -1;


	/// <summary>
	/// Stays -1 until Form1_Load sets it, either to the default of 1 or to the first command-line
	/// argument.
	/// </summary>
	public static int operation_selector { get; set; } = -1;
}
