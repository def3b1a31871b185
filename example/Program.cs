// The example host: does Unity's part for 001_part on the stand-in (stubs/Unity). It builds the scene
// in code (objects made and fields wired as a scene file would), runs the player loop and takes typed
// lines on standard input. Options and sample input: README, "Run the app".
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using DalviRel.Security;
using Security;
using UnityEngine;

static class Program
{
	const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	static TextWriter output;
	static SecurityWrapperService security;
	static SessionRow row;
	static SetRowLabel rowLabel;
	static int shots;

	static int Main(string[] args)
	{
		string Arg(string name, string fallback) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
		bool emulator = Array.IndexOf(args, "--emulator") >= 0;
		if (emulator == Array.IndexOf(args, "--platformlib") >= 0)
		{
			Console.Error.WriteLine("usage: (--emulator [--serial S] [--connected true|false] [--shots N]"
				+ " | --platformlib) [--services http://127.0.0.1:5080] [--data DIR] [--quiet]");
			return 2;
		}
		output = Console.Out; // the host's lines; the log (Debug.Log) goes to Console.Out
		Console.SetOut(Array.IndexOf(args, "--quiet") >= 0 ? TextWriter.Null : new LogWriter(output));
		string data = Arg("--data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviRel")); // the app's install
		Directory.CreateDirectory(data);
		Application.persistentDataPath = Path.GetFullPath(data);

		// The security host is the scene's first object, so the wrapper exists before the About panel wakes.
		security = Make<SecurityWrapperService>("SecurityWrapperService");
		security.options.AutoConnection = security.options.AutoArm = true;
		string services = Arg("--services", null)?.TrimEnd('/');
		security.networkState = services == null ? NetworkState.TransmissionStopped : NetworkState.Available;
		if (services != null)
		{
			security.options.MMSServiceUrl = services + "/comm/services/MMS.asmx/";
			security.options.ShotCounterServiceUrl = services + "/api4/device/session/";
		}
		if (emulator)
		{
			DebugData d = security.debugData;
			d.UseDeviceEmulator = d.UseMMSService = true;
			d.ESNNumber = Arg("--serial", "REE321123456");
			d.RipeHelperState = new RIPEHelperState { isBoxConnected = Arg("--connected", "true") == "true" ? 1 : 0 };
			d.MmsData = new MMSData { TotalShotsTaken = short.Parse(Arg("--shots", "0"), Inv), TotalShotsTakenLastUpdatedDate = DateTime.Now.AddDays(-1) }; // unregistered
		}
		BuildScene();

		output.WriteLine("example host: " + (emulator ? "emulated unit" : "PlatformLib stand-in") + ", services " + (services ?? "off") + ", data " + data);
		for (string line; (line = Console.In.ReadLine()) != null;)
		{
			string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0 || w[0].StartsWith("#")) continue;
			output.WriteLine("> " + line.Trim());
			try
			{
				if (w[0] == "frames") Frames(int.Parse(w[1], Inv));
				else if (w[0] == "show") Show(w.Length > 1 ? w[1] : "");
				else if (w[0] == "shot") Shot(w);
				else if (w.Length > 1) Send(w[0], w[1], w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : null);
				else output.WriteLine("unknown command");
			}
			catch (Exception e) { output.WriteLine("error: " + (e is FormatException || e is ArgumentException ? e.Message : e.ToString())); }
		}
		PlayerLoop.Quit();
		output.WriteLine("end of input: quit");
		return 0;
	}

	/// <summary>Frames paced at Time.frameTime, as Unity's take their time: the unit and the services keep up.</summary>
	static void Frames(int count)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		for (int i = 1; i <= count; i++)
		{
			PlayerLoop.Frame();
			Thread.Sleep(Math.Max(0, (int)(i * Time.frameTime * 1000 - clock.ElapsedMilliseconds)));
		}
	}

	/// <summary>What the game does with a measured shot: stores it, animates the readouts, fills the session row.</summary>
	static void Shot(string[] w)
	{
		TFlightData f = new TFlightData { isValid = true };
		for (int i = 1; i < w.Length; i++)
		{
			string[] nv = w[i].Split('=', 2);
			FieldInfo field = typeof(TFlightData).GetField(nv[0]);
			if (field == null || nv.Length < 2) throw new ArgumentException("not a TFlightData field: " + w[i]);
			field.SetValue(f, field.FieldType == typeof(bool) ? bool.Parse(nv[1]) : float.Parse(nv[1], Inv));
		}
		CFlightDataStorage.instance.AddFlight(f);
		if (security.debugData.UseDeviceEmulator) security.debugData.MakeShot = true; // the unit reports it too
		PlayerLoop.Frame();
		NumericDisplays.instance.AnimateData();
		shots++;
		row.SetLabels(f.totalSpeed, f.clubSpeed, f.launchAngle, f.side, f.backSpin, f.sideSpin, f.offline, f.carry, f.roll, shots.ToString(Inv), false, shots, f);
		rowLabel.SetLabel("Shot " + shots);
	}

	/// <summary>A click or the game's call; the argument becomes what the receiving method takes (bool, number, enum name, text).</summary>
	static void Send(string objectName, string method, string arg)
	{
		GameObject go = GameObject.Find(objectName);
		if (go == null) { output.WriteLine("no active object named " + objectName); return; }
		object value = arg;
		foreach (Component c in go.GetComponents<Component>())
			for (Type t = c.GetType(); arg != null && t != null; t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(Fields | BindingFlags.DeclaredOnly))
					if (m.Name == method && m.GetParameters().Length == 1)
					{
						Type pt = m.GetParameters()[0].ParameterType;
						value = pt.IsEnum ? Enum.Parse(pt, arg, true) : pt.IsValueType ? Convert.ChangeType(arg, pt, Inv) : arg;
					}
		PlayerLoop.SendMessage(objectName, method, value);
	}

	/// <summary>The stand-in's listing, then the wrapper's state; with a prefix, only the objects whose path starts with it.</summary>
	static void Show(string prefix)
	{
		bool keep = true;
		foreach (string l in PlayerLoop.DescribeScreen().Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			if (!l.StartsWith("  ")) keep = l.StartsWith(prefix, StringComparison.Ordinal);
			if (keep) output.WriteLine(l.TrimEnd('\r'));
		}
		if (prefix.Length > 0) return;
		var w = SecurityWrapperService.Wrapper;
		output.WriteLine("wrapper: connected=" + w.IsConnected + " serial=" + w.GetSerial() + " firmware=" + w.GetFWVersion());
		MMSData m = w.CurrentDeviceMMSData;
		string D(DateTime t) { return t.ToString("yyyy-MM-dd", Inv); }
		if (m != null)
			output.WriteLine("membership: name=" + m.MemberLastName + " pack=" + D(m.MembershipPackDate) + " expires=" + D(m.MembershipExpireDate)
				+ " firstUse=" + D(m.FirstUseDate) + " shots=" + m.TotalShotsTaken + " shotsDate=" + D(m.TotalShotsTakenLastUpdatedDate));
		output.WriteLine("licence: " + (w.MmsValidation == null ? "not checked yet" : w.MmsValidation + " | " + w.Header + " | " + w.Body));
		output.WriteLine("shot counts (saved): " + PlayerPrefs.GetString("TotalShots", ""));
	}

	static T Make<T>(string name, Component parent = null) where T : Component, new()
	{
		GameObject go = new GameObject(name);
		if (parent != null) go.transform.parent = parent.transform;
		return go.GetComponent<T>() ?? go.AddComponent<T>();
	}

	static GameObject Obj<T>(string name, Component parent) where T : Component, new() { return Make<T>(name, parent).gameObject; }

	/// <summary>Sets each named (serialized, maybe private) field to what make(name) builds.</summary>
	static void Wire(object target, string names, Func<string, object> make)
	{
		foreach (string n in names.Split(' ')) target.GetType().GetField(n, Fields).SetValue(target, make(n));
	}

	static NumericData Dial(string name, Component parent)
	{
		NumericData d = Make<NumericData>(name, parent);
		d.valueLabel = Make<UILabel>("Value", d); d.titleLabel = Make<UILabel>("Title", d); d.unitLabel = Make<UILabel>("Unit", d);
		return d;
	}

	static ArrowAnimation Arrow(string name, Component parent)
	{
		ArrowAnimation a = Make<ArrowAnimation>(name, parent);
		a.label = Obj<UILabel>("Label", a); a.ballArrow = Obj<UISprite>("BallArrow", a); a.arrow = Obj<UISprite>("Arrow", a);
		a.arrowLeftXPos = -50; a.arrowRightXPos = 50; a.ballArrowLeftXPos = -20; a.ballArrowRightXPos = 20; a.labelLeftXPos = -80; a.labelRightXPos = 80;
		return a;
	}

	static void BuildScene()
	{
		Make<ApplicationDataManager>("ApplicationDataManager");
		Make<CFlightDataStorage>("CFlightDataStorage");
		Make<CGameManager>("CGameManager").isReplayReady = true;
		MenuManager menus = Make<MenuManager>("MenuManager");

		NumericDisplayStatic side = Make<NumericDisplayStatic>("NumericDisplayStatic");
		Wire(side, "backSpin launchAngle ballSpeed clubSpeed sideAngle sideSpin mainDistanceDisplay secondaryDistanceDisplay avgTotal avgCarry offline spinAxis totalSpin", n => Dial(n, side));
		Wire(side, "sideSpinArrow sideAngleArrow offlineArrow spinAxisArrow", n => Arrow(n, side));
		side.deleteShotButton = Make<UIButton>("DeleteShot", side);
		side.deleteButtonLabel = Make<UILabel>("DeleteLabel", side.deleteShotButton);
		side.lineGraphManager = Make<LineGraphManager>("Graph", side);

		NumericDisplays hud = Make<NumericDisplays>("NumericDisplays");
		Wire(hud, "backSpin launchAngle ballSpeed clubSpeed sideAngle sideSpin secondaryDistanceDisplay avgTotal avgCarry totalSpin spinAxis practiceOffline challengeOffline practiceTotalYds challengeTotalYds", n => Dial(n, hud));
		Wire(hud, "sideSpinArrow sideAngleArrow spinAxisArrow practiceOfflineArrow challengeOfflineArrow", n => Arrow(n, hud));
		hud.offlineArrow = hud.practiceOfflineArrow;
		Wire(hud, "launchArcArrow sideAngleArcArrow", n => { var a = Make<ArcArrowAnimation>(n, hud); a.startPosition = new Vector3(100, 0, 0); return a; });
		hud.practicePanels = new[] { hud.practiceOffline.gameObject, hud.practiceTotalYds.gameObject, hud.practiceOfflineArrow.gameObject };
		hud.challengePanels = new[] { hud.challengeOffline.gameObject, hud.challengeTotalYds.gameObject, hud.challengeOfflineArrow.gameObject };
		hud.deleteShotButton = Make<UIButton>("DeleteShot", hud);
		hud.replayShotButton = Make<UIButton>("ReplayShot", hud);
		hud.siblingNumericDisplay = side;
		hud.lineGraphManager = Make<LineGraphManager>("Graph", hud);

		foreach (MonoBehaviour point in new MonoBehaviour[] { Make<OfflineArrowPoint>("OfflineArrowPoint"), Make<SideAngleArrowPoint>("SideAngleArrowPoint") })
			Wire(point, "arrow", n => Make<UISprite>("Arrow", point));
		SideSpinArrowPoint spin = Make<SideSpinArrowPoint>("SideSpinArrowPoint");
		spin.label = Obj<UILabel>("Label", spin); spin.ballArrow = Obj<UISprite>("BallArrow", spin); spin.arrow = Obj<UISprite>("Arrow", spin);
		spin.arrowLeftXPos = -5; spin.arrowRightXPos = 5; spin.ballArrowLeftXPos = -3; spin.ballArrowRightXPos = 3; spin.labelLeftXPos = -9; spin.labelRightXPos = 9;

		AboutPanel about = Make<AboutPanel>("AboutPanel");
		Wire(about, "softwareVersionLabel unitSerialNumberLabel firmwareVersionLabel registeredToLabel", n => Make<UILabel>(n, about));
		Wire(about, "registerDeviceButton", n => Obj<UIButton>(n, about));

		SessionGraph graph = Make<SessionGraph>("SessionGraph");
		row = Make<SessionRow>("SessionRow", graph);
		Wire(row, "shotNum ballSpeedLabel clubSpeedLabel launchAngleLabel sideAngleLabel backSpinLabel sideSpinLabel offlineLabel carryLabel rollLabel totalLabel shotHandnessLabel", n => Make<UILabel>(n, row));
		row.parentGraph = graph;
		row.backgroundParent = Obj<UISprite>("Background", row);
		row.evenRowColor = new Color(0.2f, 0.2f, 0.2f); row.oddRowColor = new Color(0.4f, 0.4f, 0.4f);
		rowLabel = Make<SetRowLabel>("SetRowLabel", row);
		rowLabel.rowLabel = Make<UILabel>("Text", rowLabel);
		SessionRowLabel swatch = Make<SessionRowLabel>("SessionRowLabel", row);
		swatch.label = Make<UILabel>("Label", swatch);
		Wire(swatch, "swatchObject", n => { UITexture t = Make<UITexture>(n, swatch); t.mainTexture = new Texture2D(2, 2); return t; });

		SlideInAndOut pauseMenu = Make<SlideInAndOut>("PauseMenu"); // slides in when it wakes
		Make<UIAnchor>("Anchor", pauseMenu);
		pauseMenu.gameObject.AddComponent<PauseMenu>().HUDOfflineGraph = new GameObject("HUDOfflineGraph");
		menus.menuStack.Add(pauseMenu);

		SliderToggle slider = Make<SliderToggle>("SliderToggle");
		slider.uiToggle = Make<UIToggle>("UIToggle", slider);
		slider.uiToggle.value = true;
		slider.toggleSlidder = Make<UISprite>("Knob", slider);
		slider.onLabel = Make<UILabel>("On", slider); slider.offLabel = Make<UILabel>("Off", slider);
		slider.toggleBGOn = Obj<UISprite>("BGOn", slider); slider.toggleBGOff = Obj<UISprite>("BGOff", slider);
		Toggle toggle = Make<Toggle>("Toggle");
		toggle.toggleBGField = Obj<UISprite>("Field", toggle);
		toggle.toggleSwitch = Obj<UISprite>("Switch", toggle);
		toggle.toggleSwitch.GetComponent<UISprite>().width = 20;
		toggle.labelLeft = Make<UILabel>("Left", toggle); toggle.labelRight = Make<UILabel>("Right", toggle);
		ButtonSwitchColor button = Make<ButtonSwitchColor>("ButtonSwitchColor");
		Make<UISprite>("Image", button);
		button.buttonImage = Make<UISprite>("Highlight", button);
		button.buttonImage.color = Color.clear;
		NumPlayerSelect players = Make<NumPlayerSelect>("NumPlayerSelect");
		Wire(players, "players02 players03 players04 players05 players06", n => Make<UIToggle>(n, players));
		Make<TargetPracticePreShotInerrupt>("TargetPracticePreShotInerrupt");

		PlayerLoop.Begin(); // Awake and OnEnable in build order
		hud.SetPanels();    // the game sets the readouts up for its mode
		PlayerLoop.Frame();
	}
}

/// <summary>The log as it comes, without the NULs some wrapper lines carry (the unit's memory is logged whole).</summary>
sealed class LogWriter : TextWriter
{
	readonly TextWriter to;
	public LogWriter(TextWriter to) { this.to = to; }
	public override System.Text.Encoding Encoding { get { return to.Encoding; } }
	public override void Write(char c) { if (c != '\0') to.Write(c); }
	public override void Write(string s) { to.Write(s?.Replace("\0", "")); }
	public override void WriteLine(string s) { to.WriteLine(s?.Replace("\0", "")); }
}
