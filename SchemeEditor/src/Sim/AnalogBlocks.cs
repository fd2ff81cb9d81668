/*
 * Behavioural circuit elements. Each Eval gets pin voltages v in Pins order and returns one
 * current per pin. For the external pins, the op-amp and regulator currents sum to zero. Soft
 * Smooth functions replace hard limits and switching thresholds throughout. OpAmp, and
 * SwitchingConverter when Fb is set, add an internal node x grounded through 1 Ω and a capacitor.
 * These extra elements carry the Helper flag, so BenchSession leaves their power out. Driving x
 * with a current sets a pole and lets the model limit x's slew.
 */
using System;
using SchemeEditor.Model;
namespace SchemeEditor.Sim
{
	/// <summary>
	/// Параметры операционного усилителя: усиление, полоса, скорость нарастания,
	/// запас выхода до питания, выходное сопротивление, ток потребления и пределы.
	/// </summary>
	public sealed class OpAmpModel
	{
		public OpAmpModel Clone()
		{
			// Shallow copy; every field is a value or a string, so instances can change their copy
			// independently.
			return (OpAmpModel)MemberwiseClone();
		}
		public string Name="ОУ";
		public double A0=100000;
		public double Gbw=1e6;
		public double SlewRate=500000; // В/с
		/// <summary>
		/// Headroom: how close the output can swing to the positive (HeadHigh) and negative
		/// (HeadLow) supply.
		/// </summary>
		public double HeadHigh=1.5;
		public double HeadLow=0.05;
		public double Rout=50;
		public double Iq=0.5e-3;
		public double MinSupply=3;
		public double MaxSupply=32;
		public double MaxOutCurrent=0.04;
	}

	public sealed class OpAmp : BehavioralElement
	{
		public int Inp, Inn, Out, Vp, Vn;
		public OpAmpModel Model;
		private int _x;

		public OpAmp(int inp, int inn, int outp, int vp, int vn, OpAmpModel m)
		{
			Inp=inp;
			Inn=inn;
			Out=outp;
			Vp=vp;
			Vn=vn;
			Model=m;
		}

		public override void Setup(SimCircuit c)
		{
			_x=c.AddNode(Name+"#x");
			Pins=new[] { Inp, Inn, Out, Vp, Vn, _x };
			// rc=2π·Gbw/A0; for example 1e6/1e5 gives about 62.8. A capacitor of 1/rc farads on 1
			// Ω puts the open-loop pole at Gbw/A0, here 10 Hz.
			double rc=2*Math.PI*Model.Gbw/Model.A0;
			Capacitor cx=new Capacitor(_x, 0, 1.0/rc);
			Resistor rx=new Resistor(_x, 0, 1.0);
			cx.Name=Name+"#cx";
			rx.Name=Name+"#rx";
			cx.Owner=rx.Owner=Owner;
			cx.Parent=rx.Parent=this;
			cx.Helper=rx.Helper=true;
			c.Add(cx);
			c.Add(rx);
		}

		protected override void Eval(SimContext c, double[] v, double[] i)
		{
			OpAmpModel m=Model;
			double uid=v[0]-v[1];
			double vp=v[3], vn=v[4], vx=v[5];
			double rc=2*Math.PI*m.Gbw/m.A0;
			// Into 1 Ω, the drive A0·uid is limited to ±vmax, so dx/dt ≤ vmax·rc = SlewRate.
			double vmax=m.SlewRate/rc;
			double drive=Smooth.Limit(m.A0*uid, vmax, 1e-3);
			double top=vp-m.HeadHigh, bottom=vn+m.HeadLow;
			// When x passes 0.2 V beyond the output range, a 100 kS term pulls it back through
			// i[5].
			double ro=100e3*(Smooth.Pos(vx-(top+0.2), 0.01)-Smooth.Pos(bottom-0.2-vx, 0.01));
			// Output follows x within [vn+HeadLow, vp−HeadHigh]. For example, supplies 15 V and 0
			// V give 0.05 to 13.5 V.
			double vo=Smooth.Clamp(vx, bottom, top, 0.02);
			double iout=(vo-v[2])/m.Rout;
			iout=Smooth.Limit(iout, m.MaxOutCurrent, 0.05);
			// Quiescent current switches in around 1.5 V of supply.
			double iq=m.Iq*Smooth.Step(vp-vn, 1.5, 0.2);
			// ток, отданный в нагрузку, берётся из положительного питания
			double idis=Smooth.Pos(iout, 1e-7);

			i[0]=0;
			i[1]=0;
			i[2]=-iout;
			i[3]=iq+idis;
			// Vp supplies Iq plus the sourced output current, and Vn takes −Iq plus the sunk part.
			i[4]=-iq+(iout-idis);
			i[5]=-(drive-ro);
		}

		protected override void StampExtra(SimContext c)
		{
			c.G(Inp, Inn, 1e-10);
		}

		/// <summary>
		/// Ток, отдаваемый выходом в нагрузку.
		/// </summary>
		public double OutputCurrent(SimContext c)
		{
			return -PinCurrents(c)[2];
		}

		public override double ReadCurrent(SimContext c)
		{
			return OutputCurrent(c);
		}

		public override double ReadVoltage(SimContext c)
		{
			return c.V(Vp)-c.V(Vn);
		}

		protected override bool Pure
		{
			get
			{
				return true;
			}
		}

		public override double ReadPower(SimContext c)
		{
			double[] cur=PinCurrents(c);
			double p=0;
			// Only the five external pins count; the internal node's power is excluded.
			for(int k=0; k<5; k++)
			{
				p+=c.V(Pins[k])*cur[k];
			}
			return p;
		}
	}

	/// <summary>
	/// Компаратор с открытым выходом: при превышении входа выход тянется к отрицательному питанию.
	/// </summary>
	public sealed class Comparator : BehavioralElement
	{
		public double Ron=30;
		public double Iq=0.4e-3;
		public double MaxSink=0.016;

		public Comparator(int inp, int inn, int outp, int vp, int vn)
		{
			Pins=new[] { inp, inn, outp, vp, vn };
		}

		protected override void Eval(SimContext c, double[] v, double[] i)
		{
			// s approaches 1 when the inverting input is above the non-inverting one and the
			// supply exceeds about 1.5 V. The output then sinks through Ron to vn, limited to
			// MaxSink.
			double s=Smooth.Step(v[1]-v[0], 0, 0.0005)*Smooth.Step(v[3]-v[4], 1.5, 0.2);
			double iout=s*(v[2]-v[4])/Ron;
			iout=Smooth.Limit(iout, MaxSink, 0.05);
			double iq=Iq*Smooth.Step(v[3]-v[4], 1.5, 0.2);
			i[0]=0;
			i[1]=0;
			i[2]=iout;
			i[3]=iq;
			// vn returns both the quiescent and the output current, so the pin currents sum to
			// zero.
			i[4]=-iq-iout;
		}

		protected override void StampExtra(SimContext c)
		{
			c.G(Pins[2], Pins[4], 1e-9);
		}

		public override double ReadCurrent(SimContext c)
		{
			return PinCurrents(c)[2];
		}
	}

	/// <summary>
	/// Линейный стабилизатор с малым выходным сопротивлением.
	/// </summary>
	public sealed class LinearRegulator : BehavioralElement
	{
		public double Vset=5;
		public double Dropout=2;
		public double Iq=5e-3;
		public double Rout=0.02;
		public double Sign=1; // −1 у регулятора с отрицательным выходом
		public double MaxVin=35, MaxCurrent=1, MaxPower=1.5;
		public LinearRegulator(int input, int output, int reference)
		{
			Pins=new[] { input, output, reference };
		}

		protected override void Eval(SimContext c, double[] v, double[] i)
		{
			double s=Sign;
			// Voltages are taken from reference and multiplied by Sign, so a negative regulator
			// runs the same formulas.
			double vin=s*(v[0]-v[2]);
			double vout=s*(v[1]-v[2]);
			double hv=(Smooth.Step(vin, 1, 0.15)); // работает от одного вольта на входе
			// Output only sources, toward min(Vset, vin−Dropout). For example vin 12, Vset 5, vout
			// 4.99 gives 0.01/0.02 = 0.5 A. With vin 6 the target is 4 V.
			double io=Smooth.Pos((Smooth.Min(Vset, vin-Dropout, 0.05)*hv-vout)/Rout, 1e-6)*hv;
			double iq=Iq*hv;
			i[0]=s*(io+iq);
			i[1]=-s*io;
			i[2]=-s*iq;
		}

		protected override void StampExtra(SimContext c)
		{
			c.G(Pins[1], Pins[2], 1e-7);
		}

		public double OutputCurrent(SimContext c)
		{
			return -Sign*PinCurrents(c)[1];
		}

		public override double ReadCurrent(SimContext c)
		{
			return OutputCurrent(c);
		}

		public override double ReadVoltage(SimContext c)
		{
			return Sign*(c.V(Pins[0])-c.V(Pins[1]));
		}

		public override double ReadPower(SimContext c)
		{
			double iout=OutputCurrent(c);
			// Pass-element loss is (Vin−Vout)·Iout, plus Iq times the input-to-reference voltage.
			return Sign*(c.V(Pins[0])-c.V(Pins[1]))*iout+Iq*Math.Abs(c.V(Pins[0])-c.V(Pins[2]));
		}
	}

	/// <summary>
	/// Импульсный преобразователь без запаса энергии: мощность выхода берётся со входа с учётом КПД.
	/// Выход задаётся уставкой, обратной связью через вывод Fb или синусом заданной частоты.
	/// </summary>
	public sealed class SwitchingConverter : BehavioralElement
	{
		public int InP, InM, OutP, OutM;
		/// <summary>
		/// −1 leaves En or Fb unconnected: Setup and Eval act on them only when they are greater
		/// than 0.
		/// </summary>
		public int En=-1, Fb=-1;
		public double Vset=5;
		public double AcFrequency; // Гц; больше нуля — синусоидальный выход с действующим значением Vset
		public double Efficiency=0.88;
		public double Rout=0.05;
		public double Iq=2e-3;
		public double Uvlo=2.5;
		public double MaxVin=40, MaxCurrent=3;
		public bool ClampToInput=true;
		public double Vref=0.8;
		private int _x=-1;

		public SwitchingConverter(int inP, int inM, int outP, int outM)
		{
			InP=inP;
			InM=inM;
			OutP=outP;
			OutM=outM;
		}

		public override void Setup(SimCircuit c)
		{
			// The feedback integrator exists only with Fb connected, with the same 1 Ω/capacitor
			// layout as OpAmp and a 10 Hz pole.
			if(Fb>0)
			{
				_x=c.AddNode(Name+"#x");
				double rc=2*Math.PI*10.0;
				Capacitor cx=new Capacitor(_x, 0, 1.0/rc);
				Resistor rx=new Resistor(_x, 0, 1.0);
				cx.Owner=rx.Owner=Owner;
				cx.Parent=rx.Parent=this;
				cx.Helper=rx.Helper=true;
				cx.Name=Name+"#cx";
				rx.Name=Name+"#rx";
				c.Add(cx);
				c.Add(rx);
			}
			// Absent En, Fb and x become node 0, so v[4..6] then read ground.
			Pins=new[] { InP, InM, OutP, OutM, En>0?En:0, Fb>0?Fb:0, _x>0?_x:0 };
		}

		protected override void Eval(SimContext c, double[] v, double[] i)
		{
			double uin=v[0]-v[1];
			double uout=v[2]-v[3];
			double hv=Smooth.Step(uin, Uvlo, 0.1);
			if(En>0)
			{
				hv*=Smooth.Step(v[4]-v[1], 0.8, 0.1);
			}
			// Target output is a sine of peak Vset·√2 in AC mode, else the integrator node clamped
			// to 0..0.97·uin (or 60 V), else Vset limited to 0.97·uin when ClampToInput. For
			// example uin 4 and Vset 5 give about 3.88 V.
			double vd=AcFrequency>0?(Vset*Math.Sqrt(2)*Math.Sin(2*Math.PI*AcFrequency*c.Time)):(_x>0?Smooth.Clamp(v[6], 0, ClampToInput?uin*0.97:60.0, 0.02):(ClampToInput?Smooth.Min(Vset, uin*0.97, 0.02):Vset));
			vd*=hv;
			double iout=(vd-uout)/Rout;
			if(AcFrequency<=0)
			{
				// In DC mode the output only sources; in AC mode it drives both ways.
				iout=Smooth.Pos(iout, 1e-6)*hv;
			}
			iout=Smooth.Limit(iout, MaxCurrent*3.0, 0.05);
			double pout=uout*iout;
			// Input current is output power over Efficiency and uin, with uin floored near 0.5 V,
			// plus Iq. For example 5 V·1 A, 0.88 and uin 12 give about 0.47 A.
			double iin=pout/Efficiency/Smooth.Max(uin, 0.5, 0.05)+Iq*hv;
			i[0]=iin;
			i[1]=-iin;
			i[2]=-iout;
			i[3]=iout;
			i[4]=0;
			i[5]=0;
			i[6]=0;
			if(_x>0)
			{
				// интегратор обратной связи: узел копит рассогласование между Vref и напряжением на Fb,
				// выход за пределы уставки подтягивается обратно
				double gain=10000.0;
				// x is driven by 10000·(Vref − Vfb), limited to ±10000, so it settles when Fb
				// equals Vref.
				double drive=Smooth.Limit(gain*(Vref-(v[5]-v[1])), gain, 1e-3);
				double xMax=ClampToInput?uin:60.0;
				double ro=100e3*(Smooth.Pos(v[6]-(xMax+0.2), 0.01)-Smooth.Pos(-0.2-v[6], 0.01));
				i[6]=-(drive-ro);
			}
		}

		public double OutputCurrent(SimContext c)
		{
			return -PinCurrents(c)[2];
		}

		public override double ReadCurrent(SimContext c)
		{
			return OutputCurrent(c);
		}

		public override double ReadVoltage(SimContext c)
		{
			return c.V(OutP)-c.V(OutM);
		}

		public override double ReadPower(SimContext c)
		{
			double[] cur=PinCurrents(c);
			return (c.V(InP)-c.V(InM))*cur[0]+(c.V(OutP)-c.V(OutM))*cur[2];
		}

		public override double MaxStep
		{
			get
			{
				// In AC mode this gives at least 40 steps per period; for example 50 Hz gives 0.5
				// ms.
				return AcFrequency>0?1.0/(AcFrequency*40):double.PositiveInfinity;
			}
		}
	}
}
