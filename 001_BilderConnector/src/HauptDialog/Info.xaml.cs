/*
 * Shows import statistics in a WPF user control. The totals, start counts and timestamps of the
 * complete and update article imports come from stored options, and database counts come from rows
 * in std.marken, std.lieferanten and std.artikel tagged with the import identifier. Both parts
 * refresh once at construction and then every 30 seconds from a DispatcherTimer, so the updates
 * run on the UI thread.
 */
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

			var timer = new DispatcherTimer();
			timer.Tick += DispatcherUpdateInfo_Tick;
			timer.Interval = new TimeSpan(0, 0, 30);
			timer.Start();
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
			// A missing option falls back to "0". "N0" adds culture-specific digit grouping with
			// no decimals, so 12345 shows as "12,345" under en-US.
			imp_g_g.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "gesamt", "0")).ToString("N0");
			imp_g_s.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "start", "0")).ToString("N0");
			var zeit = Option.LeseOption("GarrolinConnector.ArtikelImport.Komplett", "zeit", "---");
			if (zeit != "---")
			{
				// The stored time is parsed, converted to local time and split over two lines,
				// date above time.
				zeit = DateTime.Parse(zeit).ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			imp_g_z.Content = zeit;

			imp_u_g.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "gesamt", "0")).ToString("N0");
			imp_u_s.Content = ToInt64(Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "start", "0")).ToString("N0");
			zeit = Option.LeseOption("GarrolinConnector.ArtikelImport.Update", "zeit", "---");

			if (zeit != "---")
			{
				zeit = DateTime.Parse(zeit).ToLocalTime().ToString("dd.MM.yyyy\nHH:mm:ss");
			}
			imp_u_z.Content = zeit;
		}

		private void ZeigeAnzahl()
		{
			using (var con = new NpgsqlConnection(DB.ConnectionString))
			{
				con.Open();
				using (var cmd = new NpgsqlCommand($"select count(*) from std.marken where import_kennung = '{BCTools.Const.IMPORTKENNUNG}'",
												   con))
				{
					// A failed query returns at once, so this label and all later ones keep their
					// previous content.
					try
					{
						anz_marken.Content = ToInt32(cmd.ExecuteScalar()).ToString("N0");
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
						anz_lieferanten.Content = ToInt32(cmd.ExecuteScalar()).ToString("N0");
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
						anz_artikel.Content = ToInt32(cmd.ExecuteScalar()).ToString("N0");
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
