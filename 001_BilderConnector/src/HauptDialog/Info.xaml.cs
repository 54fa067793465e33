using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Npgsql;
using brideTor;
using static System.Convert;

namespace BilderConnector.HauptDialog
{
	public partial class Info : UserControl
	{
		public Info()
		{
			InitializeComponent();
			UpdateGui(true);

			var Timer = new DispatcherTimer();
			Timer.Tick += DispatcherUpdateInfo_Tick;
			Timer.Interval = new TimeSpan(0, 0, 30);
			Timer.Start();
		}

		private void DispatcherUpdateInfo_Tick(object sender, EventArgs e)
		{
			UpdateGui();
		}

		private void UpdateGui(bool forceUpdate = false)
		{
			ZeigeImports();
			ZeigeAnzahl();
		}

		private void ZeigeImports()
		{
			imp_g_g.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "gesamt", "0")).ToString("N0");
			imp_g_s.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "start", "0")).ToString("N0");
			var zz = Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "zeit", "---");
			if (zz != "---")
			{
				DateTime z = DateTime.Parse(zz);
				DateTime lt = z.ToLocalTime();
				zz = lt.ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			imp_g_z.Content = zz;

			imp_u_g.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "gesamt", "0")).ToString("N0");
			imp_u_s.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "start", "0")).ToString("N0");
			zz = Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "zeit", "---");

			if (zz != "---")
			{
				DateTime z = DateTime.Parse(zz);
				DateTime lt = z.ToLocalTime();
				zz = lt.ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			imp_u_z.Content = zz;
		}

		private void ZeigeAnzahl()
		{
			using (var con = new NpgsqlConnection(DB.ConnectionString))
			{
				con.Open();
				using (var cmd = new NpgsqlCommand($"select count(*) from std.marken where import_kennung = '{BCTools.Const.IMPORTKENNUNG}'",
												   con))
				{
					try
					{
						var a = ToInt32(cmd.ExecuteScalar());
						anz_marken.Content = a.ToString("N0");
					}
					catch
					{
						return;
					}
				}

				using (var cmd = new NpgsqlCommand($"select count(*) from std.lieferanten where import_kennung = '{BCTools.Const.IMPORTKENNUNG}'",
												   con))
				{
					try
					{
						var a = ToInt32(cmd.ExecuteScalar());
						anz_lieferanten.Content = a.ToString("N0");
					}
					catch
					{
						return;
					}
				}

				using (var cmd = new NpgsqlCommand($"select count(*) from std.artikel where import_kennung = '{BCTools.Const.IMPORTKENNUNG}'",
												   con))
				{
					try
					{
						var a = ToInt32(cmd.ExecuteScalar());
						anz_artikel.Content = a.ToString("N0");
					}
					catch
					{
						return;
					}
				}
			}
		}
	}
}
