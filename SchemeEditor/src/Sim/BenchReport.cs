/*
 * Builds the bench text reports. Run flattens the document and can narrow it to one sheet. It
 * lists the ERC results, solves the resting state and appends a Text report. When seconds is
 * positive it then steps the engine in time, feeds one SignalMeter per net after the first fifth
 * of the run, and appends a second Text report with signal ranges. Sweep builds a session the same
 * way, solves DC, resolves four net names to node numbers and prints one row per AC frequency
 * point. Text only reads the session (Stats, Check, node voltages), so the session must be solved
 * or stepped before Text is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using SchemeEditor.Model;
namespace SchemeEditor.Sim
{
	/// <summary>
	/// Текстовый протокол виртуального стенда: замечания, показания деталей и напряжения цепей,
	/// в покое (расчёт по постоянному току) и при работе во времени.
	/// </summary>
	public static class BenchReport
	{
		public static string Text(BenchSession s, string title, Dictionary<int,SignalMeter>signals)
		{
			var r=new StringBuilder();
			BenchModel m=s.Model;
			r.AppendLine("Протокол виртуального стенда: "+title);
			// Running decides the heading: engine time and step count during time simulation, the
			// resting-state label otherwise.
			r.AppendLine(s.Running
				?("Режим: работа во времени, прошло "+SimValue.Seconds(s.Engine.Time)+" (шагов "+s.Engine.Steps+")")
				:"Режим: покой (расчёт по постоянному току)");
			if(!string.IsNullOrEmpty(m.GroundNote))
			{
				r.AppendLine(m.GroundNote);
			}
			r.AppendLine();
			// Issues are counted before they are listed so the heading can carry the totals.
			// Issues that are neither Error nor Warning are still listed but are not counted.
			List<BenchIssue>issues=s.Check();
			int errs=0, warns=0;
			foreach(BenchIssue i in issues)
			{
				if(i.Level==IssueLevel.Error)
				{
					errs++;
				}
				else if(i.Level==IssueLevel.Warning)
				{
					warns++;
				}
			}
			r.AppendLine("ЗАМЕЧАНИЯ (ошибок "+errs+", предупреждений "+warns+")");
			foreach(BenchIssue i in issues)
			{
				r.AppendLine("  "+(i.Short?"[КЗ] ":"")+i);
			}
			if(issues.Count==0)
			{
				r.AppendLine("  нет");
			}
			r.AppendLine();
			r.AppendLine("ДЕТАЛИ");
			foreach(BenchPart p in m.Parts)
			{
				// A part with neither Component nor Main has nothing to show and gets no line.
				if(p.Component==null && p.Main==null)
				{
					continue;
				}
				r.Append("  ").Append(p.Designator.PadRight(10)).Append(' ').Append(p.Kind);
				if(p.Main!=null)
				{
					PartStats st=s.Stats[p];
					r.Append(" | I = ").Append(SimValue.Amps(s.Running?st.AvgI:st.I));
					r.Append(", U = ").Append(SimValue.Volts(st.V));
					r.Append(", P = ").Append(SimValue.Watts(s.Running?st.AvgP:st.P));
					foreach(ISwitchable sw in p.Switches)
					{
						r.Append(" [").Append(sw.StateName(sw.State)).Append(']');
					}
					if(p.Adjust!=null)
					{
						r.Append(" [").Append(p.AdjustCaption).Append(' ').Append(SimValue.Percent(p.Adjust.Value)).Append(']');
					}
				}
				if(!string.IsNullOrEmpty(p.ModelNote))
				{
					r.Append("  — ").Append(p.ModelNote);
				}
				r.AppendLine();
			}
			r.AppendLine();
			r.AppendLine("ЦЕПИ");
			// Node 0 is ground and is skipped. Nets with fewer than two pins are left out even if
			// they have a meter.
			for(int n=1; n<m.NetOfNode.Count; n++)
			{
				DesignNet net=m.NetOfNode[n];
				if(net==null || net.Pins.Count<2)
				{
					continue;
				}
				r.Append("  ").Append(m.NetName(net).PadRight(16)).Append(' ');
				SignalMeter sig;
				// A meter with zero swing (a flat signal, or nothing recorded) falls back to the
				// present node voltage. Frequency and duty are printed only when both frequency is
				// positive and swing exceeds 0.05 V.
				if(signals!=null && signals.TryGetValue(n, out sig) && sig.Swing>0)
				{
					r.Append("от ").Append(SimValue.Volts(sig.Min));
					r.Append(" до ").Append(SimValue.Volts(sig.Max));
					r.Append(", среднее ").Append(SimValue.Volts(sig.Mean));
					if(sig.Frequency>0 && sig.Swing>0.05)
					{
						r.Append(", частота ").Append(SimValue.Hertz(sig.Frequency));
						r.Append(", заполнение ").Append(SimValue.Percent(sig.Duty));
					}
				}
				else
				{
					r.Append(SimValue.Volts(s.NodeVoltage(n)));
				}
				r.AppendLine();
			}
			return r.ToString();
		}

		/// <summary>
		/// Частотная характеристика: генератор 1 В между двумя цепями, выход между двумя другими, с возможной нагрузкой.
		/// </summary>
		public static string Sweep(SchematicDocument doc, ISymbolSource lib, BenchEnvironment env, string sheetName, string[] a)
		{
			Design d=DesignBuilder.Flatten(doc, lib);
			List<SheetInstance>scope=null;
			if(!string.IsNullOrEmpty(sheetName))
			{
				foreach(Sheet sh in doc.Sheets)
				{
					if(sh.Name.StartsWith(sheetName, StringComparison.CurrentCultureIgnoreCase))
					{
						scope=SimBuilder.SheetScope(d, sh);
						break;
					}
				}
			}
			BenchSession ses=new BenchSession(d, lib, env==null?new BenchEnvironment():env, scope);
			ses.SolveDc(false);
			// Resolves a sweep argument to a node number. It trims the name; "0" or the ground
			// word gives node 0. Otherwise it tries net names, case-insensitive in the current
			// culture, then "Designator.PinKey" from PinNodes (for example "R1.2" matches pin key
			// "2" of part R1). Any other name throws ArgumentException, which leaves Sweep.
			System.Func<string, int>node=delegate(string name)
			{
				name=name.Trim();
				if(name=="0" || name=="земля")
				{
					return 0;
				}
				for(int n=1; n<ses.Model.NetOfNode.Count; n++)
				{
					if(ses.Model.NetOfNode[n]!=null && string.Equals(ses.Model.NetOfNode[n].Name, name, StringComparison.CurrentCultureIgnoreCase))
					{
						return n;
					}
				}
				foreach(BenchPart p in ses.Model.Parts)
				{
					foreach(var kv in p.PinNodes)
					{
						if(string.Equals(p.Designator+"."+kv.Key, name, StringComparison.CurrentCultureIgnoreCase))
						{
							return kv.Value;
						}
					}
				}
				throw new ArgumentException("нет цепи «"+name+"»");
			};
			// Arguments a[0]..a[3] are required. Positions 4–7 are optional: source resistance (50
			// Ω), load (0 means none), and the start and end frequencies (10 Hz and 100 MHz). Each
			// optional value is used only when it is present.
			double src=(a.Length>4)?SimValue.Parse(a[4], 50):50.0;
			double load=(a.Length>5)?SimValue.Parse(a[5], 0):0.0;
			double f1=(a.Length>6)?SimValue.Parse(a[6], 10):10;
			double f2=(a.Length>7)?SimValue.Parse(a[7], 1e8):1e8;
			// 61 points from f1 to f2. Input nodes are a[0]/a[1] and output nodes are a[2]/a[3].
			// Any error is printed first, and rows are printed only if Freq is non-null.
			AcResult r=AcAnalysis.Sweep(ses, node(a[0]), node(a[1]), node(a[2]), node(a[3]), src, load, f1, f2, 61, null);
			StringBuilder sb=new StringBuilder();
			sb.AppendLine("АЧХ: генератор 1 В, "+SimValue.Ohms(src)+" между "+a[0]+" и "+a[1]+"; выход "+a[2]+" − "+a[3]+(load>0?", нагрузка "+SimValue.Ohms(load):""));
			if(!string.IsNullOrEmpty(r.Error))
			{
				sb.AppendLine("  "+r.Error);
			}
			if(r.Freq!=null)
			{
				for(int i=0; i<r.Freq.Length; i++)
				{
					sb.AppendLine("  "+SimValue.Hertz(r.Freq[i]).PadLeft(12)+"  "+r.GainDb[i].ToString("0.0", CultureInfo.InvariantCulture).PadLeft(7)+" дБ  "+r.PhaseDeg[i].ToString("0", CultureInfo.InvariantCulture).PadLeft(5)+"°   на входе "+r.InputDb[i].ToString("0.0", CultureInfo.InvariantCulture)+" дБ");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Прогон стенда автоматически: проверка, покой, затем работа заданное время и протокол.
		/// </summary>
		public static string Run(SchematicDocument doc, ISymbolSource lib, double seconds, BenchEnvironment env)
		{
			return Run(doc, lib, seconds, env, null);
		}

		/// <summary>
		/// Прогон можно ограничить одним листом: запрос приходит именем листа (например «линия задержки» для
		/// «линия задержки.snprj»): тогда расчёт и протокол ведутся только по этому листу.
		/// </summary>
		public static string Run(SchematicDocument doc, ISymbolSource lib, double seconds, BenchEnvironment env, string sheetName)
		{
			Design d=DesignBuilder.Flatten(doc, lib);
			List<SheetInstance>scope=null;
			string title=doc.Title;
			if(!string.IsNullOrEmpty(sheetName))
			{
				foreach(Sheet sh in doc.Sheets)
				{
					// Prefix match, case-insensitive; the first sheet in document order wins. For
					// example "delay" selects "delay line.snprj". Without a match, scope stays
					// null and the whole design is simulated under the plain title.
					if(sh.Name.StartsWith(sheetName, StringComparison.CurrentCultureIgnoreCase) ||
						sh.Name.StartsWith(sheetName+".", StringComparison.CurrentCultureIgnoreCase))
					{
						scope=SimBuilder.SheetScope(d, sh);
						title=doc.Title+" — лист «"+sh.Name+"»";
						break;
					}
				}
			}
			BenchSession s=new BenchSession(d, lib, env==null?new BenchEnvironment():env, scope);
			StringBuilder r=new StringBuilder();
			// ERC runs on the whole document and flattened design, not on the sheet scope. Info
			// entries are neither counted nor listed.
			List<SchemeEditor.Model.ErcIssue>erc=ErcChecker.Check(doc, lib, d);
			int eErrs=0, eWarns=0;
			foreach(var e in erc)
			{
				if(e.Level==ErcLevel.Error) { eErrs++; }
				else if(e.Level==ErcLevel.Warning) { eWarns++; }
			}
			r.AppendLine("ПРОВЕРКА СХЕМЫ (ERC): ошибок "+eErrs+", предупреждений "+eWarns);
			foreach(var e in erc)
			{
				if(e.Level!=ErcLevel.Info)
				{
					r.AppendLine("  "+(e.Short?"[КЗ] ":"")+e);
				}
			}
			r.AppendLine();
			Stopwatch t=Stopwatch.StartNew();
			s.SolveDc(false);
			// First report: the resting state, with no signal meters.
			r.Append(Text(s, title, null));
			r.AppendLine("(покой за "+t.ElapsedMilliseconds+" мс)");
			if(seconds<=0)
			{
				return r.ToString();
			}
			r.AppendLine();
			r.AppendLine("================================================================");
			t.Restart();
			// Step cap is 1 ms, or seconds/2000 for short runs. For example, 0.1 s gives 50 µs.
			s.Engine.DtMax=Math.Min(0.001, seconds/2000);
			// Begin resets all part stats, so the resting readings printed above do not carry into
			// the time report.
			s.Begin(false);
			// Every node that has a net gets a meter, including single-pin nets that Text later
			// skips.
			Dictionary<int,SignalMeter>signals=new Dictionary<int,SignalMeter>();
			for(int node=1; node<s.Model.NetOfNode.Count; node++)
			{
				if(s.Model.NetOfNode[node]!=null)
				{
					signals[node]=new SignalMeter();
				}
			}
			string stop=null;
			var maxMinutes=0;
			// The limit is in minutes and is compared with milliseconds as maxMinutes*60000. A missing,
			// non-numeric, zero or negative value falls back to 10.
			var minutesText=Environment.GetEnvironmentVariable("SCHEMEEDITOR_BENCH_MINUTES");
			if(!(int.TryParse(minutesText, out maxMinutes) && maxMinutes>0))
			{
				maxMinutes=10; // десять минут по умолчанию
			}
			while(s.Engine.Time<seconds)
			{
				double t0=s.Engine.Time;
				// A failed step ends the loop early and records the engine's LastError as the stop
				// reason. The report is still written.
				if(!s.Step())
				{
					stop=s.Engine.LastError;
					break;
				}
				double dtStep=s.Engine.Time-t0;
				// The first 20% of simulated time is not sampled; for example, seconds=1 samples
				// from 0.2 s. The actual step length weights each sample. The wall-clock limit is
				// also checked only in this phase.
				if(s.Engine.Time>=seconds*0.2)
				{
					foreach(var kv in signals)
					{
						kv.Value.Add(s.Engine.Time, s.NodeVoltage(kv.Key), dtStep);
					}
					if(t.ElapsedMilliseconds>maxMinutes*60000L)
					{
						stop="прервано: дольше "+maxMinutes+" минут";
						break;
					}
				}
			}
			r.Append(Text(s, title, signals));
			r.AppendLine("("+SimValue.Seconds(s.Engine.Time)+" схемы за "+(t.ElapsedMilliseconds/1000.0).ToString("0.0", CultureInfo.InvariantCulture)+" с, шагов "+s.Engine.Steps+", отброшено "+s.Engine.Rejected+")");
			if(stop!=null)
			{
				r.AppendLine("РАСЧЁТ ОСТАНОВЛЕН: "+stop);
			}
			return r.ToString();
		}
	}
}
