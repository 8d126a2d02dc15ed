/*
 * Runs the whole job while the form loads and then exits the application. It takes the operation
 * from the first command-line argument, loads connection settings from send.DLL, dispatches to
 * sending or to an inquiry, and shows any exception in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace samane_send2
{
	public partial class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		
		}

		private void Form1_Shown(object sender, EventArgs e)
		{

		}






		/// <summary>
		/// Expects at least four lines: the server, with '_' turned into '\' (so HOST_SQLEXPRESS
		/// becomes HOST\SQLEXPRESS), the sa password, the database and the station ID. An optional
		/// fifth line replaces Api_url. Fewer lines throw, and Form1_Load catches the exception.
		/// </summary>
		private void Read_Setting(string fname)
		{

			List<string> strings = File.ReadLines(fname).ToList();

		

			Connection_info.Servername = strings[0].Replace("_","\\");

			Connection_info.Username = "sa";
			Connection_info.Password = strings[1];

			Connection_info.Dbname = strings[2];


			Connection_info.StationID = strings[3];

			if (strings.Count > 4)
				Connection_info.Api_url = strings[4];
		
		}



		private void Form1_Load(object sender, EventArgs e)
		{
			
			Connection_info.operation_selector = 1;
			try
			{

				string[] args = Environment.GetCommandLineArgs();
				if(args.Length > 1)
				{
					
					Connection_info.operation_selector = Convert.ToInt16( args[1] );
				}
			

				Read_Setting(Path.Combine(Application.StartupPath, "send.DLL"));


			   // Codes 1–4 send invoices; 11, 22, 33 and 44 run an inquiry for type 1–4; any other
			   // code does nothing before exiting.
			   switch (Connection_info.operation_selector)
				{

					case 1:
						System_Operation.Send_factor();

						break;
					case 11:
						System_Operation.estelam(1);

						break;

					case 2:
						System_Operation.Send_factor();
						break;
					case 22:
						System_Operation.estelam(2);
						break;




					case 3:
						System_Operation.Send_factor();
						break;
					case 33:
						System_Operation.estelam(3);
						break;



					case 4:
						System_Operation.Send_factor();
						break;
					case 44:
						System_Operation.estelam(4);
						break;

				}

			}
			catch (Exception ex)
			{

				MessageBox.Show(ex.Message, "خطا در ارسال به سامانه", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			Application.Exit();
		}

		private void progressBar1_Click(object sender, EventArgs e)
		{

		}
	}
}
