/*
 * Holds one bench run: the model built from the design, the engine on its circuit, and a PartStats
 * entry per part. SolveDc and Begin reset all stats. Step advances the engine and updates stats
 * using the time actually advanced. The expected order is SolveDc for the resting state, or Begin
 * followed by repeated Step. CloseDisplayWindow turns the accumulated window sums into display
 * values and can be called between steps. Dispose disposes circuit elements that implement
 * IDisposable and ignores their exceptions.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Model;
namespace SchemeEditor.Sim
{
	/// <summary>
	/// Показания детали: мгновенные, сглаженные и пиковые значения и накопление за окно индикации.
	/// </summary>
	public sealed class PartStats
	{
		public double I;
		public double V;
		public double P;
		public double AvgI;
		public double AvgP;
		public double LongI;
		public double PeakV;
		public double MinV;
		public double PeakAvgI;
		public double PeakAvgP;
		public double WinI;
		public double WinI2;
		// накопление за окно; DisplayI/DisplayAcRms считаются при закрытии окна
		public double WinT;
		public double DisplayI;
		public double DisplayAcRms;
		public bool Seen;
		public void Reset()
		{
			I=V=P=AvgI=AvgP=LongI=0;
			// PeakV starts at MinValue and MinV at MaxValue, so the first recorded sample sets
			// both. DisplayI and DisplayAcRms are not reset and keep the last window's values.
			PeakV=double.MinValue;
			MinV=double.MaxValue;
			PeakAvgI=PeakAvgP=0;
			WinI=WinI2=WinT=0;
			Seen=false;
		}
	}

	/// <summary>
	/// Сеанс стенда: модель схемы, движок расчёта и показания деталей.
	/// Во временном расчёте ток и мощность деталей сглаживаются экспоненциально.
	/// </summary>
	public sealed class BenchSession : IDisposable
	{
		public readonly BenchModel Model;
		public readonly SimEngine Engine;
		public readonly BenchEnvironment Env;
		public bool Running;
		public readonly Dictionary<BenchPart, PartStats>Stats=new Dictionary<BenchPart, PartStats>();
		public readonly Dictionary<BenchPart, List<SimElement>>AllElements=new Dictionary<BenchPart, List<SimElement>>();
		public bool DcOk;

		public BenchSession(Design d, ISymbolSource lib, BenchEnvironment env) : this(d, lib, env, null)
		{
		}

		/// <summary>
		/// Область ограничивает модель частью листов; без области строится вся схема.
		/// </summary>
		public BenchSession(Design d, ISymbolSource lib, BenchEnvironment env, ICollection<SheetInstance>scope)
		{
			Env=env==null?new BenchEnvironment():env;
			Model=SimBuilder.Build(d, lib, Env, scope);
			Engine=new SimEngine(Model.Circuit);
			Engine.Ctx.Env=Env;
			// Parts with a Component collect elements by scanning the circuit for that Owner.
			// Parts without one take their own Elements list. If two parts share a Component, the
			// later part gets the elements. An element whose Owner matches no part is attributed
			// to none.
			Dictionary<object, BenchPart>byComponent=new Dictionary<object, BenchPart>();
			foreach(BenchPart p in Model.Parts)
			{
				Stats[p]=new PartStats();
				Stats[p].Reset();
				AllElements[p]=new List<SimElement>();
				if(p.Component!=null)
				{
					byComponent[p.Component]=p;
				}
				else
				{
					foreach(SimElement e in p.Elements)
					{
						AllElements[p].Add(e);
					}
				}
			}
			foreach(SimElement e in Model.Circuit.Elements)
			{
				BenchPart bp;
				if(e.Owner!=null && byComponent.TryGetValue(e.Owner, out bp))
				{
					AllElements[bp].Add(e);
				}
			}
		}

		public SimContext Ctx
		{
			get
			{
				return Engine.Ctx;
			}
		}
		public double Time
		{
			get
			{
				// Reads zero whenever not running, even if the engine clock has advanced.
				return Running?Engine.Time:0;
			}
		}

		/// <summary>
		/// Node n maps to X[n-1] (node 1 is X[0]). Ground, negative nodes and nodes past the
		/// solution vector read 0.
		/// </summary>
		public double NodeVoltage(int node)
		{
			if(node<=0)
			{
				return 0;
			}
			if(node-1>=Engine.Ctx.X.Length)
			{
				return 0;
			}
			return Engine.Ctx.X[node-1];
		}

		public bool SolveDc(bool keepGuess)
		{
			// Running is cleared first, so reports show the resting mode. The stats are then reset
			// and filled once in DC mode.
			Running=false;
			DcOk=Engine.SolveDc(keepGuess);
			foreach(PartStats ps in Stats.Values)
			{
				ps.Reset();
			}
			UpdateStats(0, true);
			return DcOk;
		}

		public bool Begin(bool fromOperatingPoint)
		{
			foreach(PartStats ps in Stats.Values)
			{
				ps.Reset();
			}
			bool ok=Engine.BeginTransient(fromOperatingPoint);
			// Running becomes true even when BeginTransient fails; only the return value reports
			// the failure.
			Running=true;
			return ok;
		}

		public bool Step()
		{
			double before=Engine.Time;
			if(!Engine.Step())
			{
				return false;
			}
			// Stats are updated only after accepted steps, with dt equal to the engine's time
			// advance.
			UpdateStats(Engine.Time-before, false);
			return true;
		}

		/// <summary>
		/// Moves prev toward x by the fraction min(1, dt/tau). For example prev 0, x 1, dt 1 ms,
		/// tau 20 ms gives 0.05. A dt of zero or less returns x directly.
		/// </summary>
		private static double Ema(double prev, double x, double dt, double tau)
		{
			if(dt<=0)
			{
				return x;
			}
			double a=Math.Min(1.0, dt/tau);
			return prev+(x-prev)*a;
		}

		private void UpdateStats(double dt, bool dc)
		{
			var ctx=Engine.Ctx;
			foreach(BenchPart p in Model.Parts)
			{
				if(p.Main==null)
				{
					continue;
				}
				PartStats st=Stats[p];
				double i=p.Main.ReadCurrent(ctx);
				double u=p.Main.ReadVoltage(ctx);
				double power=0;
				// Helper elements (internal nodes of behavioural models) are excluded from the
				// part's power.
				foreach(SimElement e in AllElements[p])
				{
					if(!e.Helper)
					{
						power+=e.ReadPower(ctx);
					}
				}
				// For seven-segment indicators, and for multi-element parts whose Main is a Diode,
				// current becomes the largest junction current magnitude among their diodes.
				if(p.Indicator==Indicator.SevenSegment || p.Elements.Count>1 && p.Main is Diode)
				{
					i=0;
					foreach(SimElement e in p.Elements)
					{
						Diode d=e as Diode;
						if(d!=null)
						{
							i=Math.Max(i, Math.Abs(d.JunctionCurrent(ctx)));
						}
					}
				}
				st.I=i;
				st.V=u;
				st.P=power;
				double absI=Math.Abs(i);
				// In DC every value is set directly. On the first time sample, AvgI starts at |i|
				// but AvgP and LongI start from 0.
				if(dc || !st.Seen)
				{
					st.AvgI=absI;
					st.AvgP=dc?power:0;
					st.LongI=dc?i:0;
					st.Seen=true;
				}
				else
				{
					double t=Engine.Time;
					// постоянные сглаживания растут со временем от начала, до своих пределов
					st.AvgI=Ema(st.AvgI, absI, dt, Math.Min(0.02, Math.Max(1e-5, t/4)));
					st.AvgP=Ema(st.AvgP, power, dt, Math.Min(0.2, Math.Max(1e-4, t/4)));
					st.LongI=Ema(st.LongI, i, dt, Math.Min(2.0, Math.Max(1e-3, t/3)));
				}
				// Extremes ignore the first 1 ms of time simulation.
				if(dc || Engine.Time>1e-3)
				{
					if(u>st.PeakV)
					{
						st.PeakV=u;
					}
					if(u<st.MinV)
					{
						st.MinV=u;
					}
					if(st.AvgI>st.PeakAvgI)
					{
						st.PeakAvgI=st.AvgI;
					}
					if(st.AvgP>st.PeakAvgP)
					{
						st.PeakAvgP=st.AvgP;
					}
				}
				// накопление за окно индикации
				st.WinI+=absI*dt;
				st.WinI2+=i*i*dt;
				st.WinT+=dt;
				// In DC the window holds a single sample of weight 1, so the display gives |i| and
				// an AC RMS of zero.
				if(dc)
				{
					st.WinI=absI;
					st.WinI2=i*i;
					st.WinT=1;
				}
			}
		}

		/// <summary>
		/// Закрывает окно индикации: средний модуль тока и действующее значение переменной составляющей за окно;
		/// при работе во времени накопление начинается заново.
		/// </summary>
		public void CloseDisplayWindow()
		{
			foreach(PartStats ps in Stats.Values)
			{
				if(ps.WinT<=0)
				{
					continue;
				}
				// DisplayI is the time-weighted mean of |i|. AC RMS is sqrt(mean(i²) − DisplayI²),
				// clamped at zero. A steady 2 A gives 2 A and 0. Outside running the sums are
				// kept, so the resting values persist.
				ps.DisplayI=ps.WinI/ps.WinT;
				double mean=ps.WinI2/ps.WinT;
				ps.DisplayAcRms=Math.Sqrt(Math.Max(0, mean-ps.DisplayI*ps.DisplayI));
				if(Running)
				{
					ps.WinI=ps.WinI2=ps.WinT=0;
				}
			}
		}

		/// <summary>
		/// Возмущение расчёта; действует только при работе во времени.
		/// </summary>
		public void Disturb()
		{
			if(Running)
			{
				Engine.Disturb();
			}
		}

		/// <summary>
		/// Замена предохранителей и повторное включение защитных автоматов.
		/// </summary>
		public void ReplaceFuses()
		{
			foreach(SimElement e in Model.Circuit.Elements)
			{
				Fuse f=e as Fuse;
				if(f!=null)
				{
					f.Replace();
					// Besides replacing each fuse, this clears ManualOff and switches every
					// ResidualBreaker back on.
					f.ManualOff=false;
				}
				ResidualBreaker rb=e as ResidualBreaker;
				if(rb!=null)
				{
					rb.On=true;
				}
			}
		}

		public List<BenchIssue> Check()
		{
			return BenchChecks.Run(this);
		}

		public void Dispose()
		{
			foreach(SimElement e in Model.Circuit.Elements)
			{
				IDisposable d=e as IDisposable;
				if(d!=null)
				{
					try
					{
						d.Dispose();
					}
					catch
					{
					}
				}
			}
		}
	}
}
