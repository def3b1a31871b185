// The example host: does Unity's part for App/ on the stand-in (stubs/Unity). It builds the scene
// in code (objects made and fields wired as a scene file would), runs the player loop and takes typed
// lines on standard input. Options and sample input: README, "Run the app".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using DalviRel.Security;
using DalviRel.Security.Win;
using Security;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds the host's state in static fields. Main parses the options, configures the security
    /// service, builds the scene and then feeds each input line to Run. Run dispatches to frame
    /// stepping, the listing, shot entry or a reflective method call on a unit or named object.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Instance members of any visibility. Wire uses this to reach private serialized fields,
        /// and Call adds DeclaredOnly to it.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const string Usage = "usage: (--emulator [--serial S] [--connected true|false] [--shots N] | --platformlib)"
            + " [--manual] [--game TYPE] [--services http://127.0.0.1:5080] [--data DIR] [--quiet]";

        /// <summary>
        /// Numbers in arguments and input lines parse and print the same on any machine culture, so
        /// "1.5" is always one and a half.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Every object the host built, so a line can reach the inactive ones too.
        /// </summary>
        private static readonly List<GameObject> built = new List<GameObject>();

        /// <summary>
        /// The console writer captured before Console.SetOut. Host lines written through it bypass
        /// the log redirection, so they still appear under --quiet.
        /// </summary>
        private static TextWriter output;
        private static SecurityWrapperService security;
        private static SessionGraph sessionGraph;
        /// <summary>
        /// Counts shot commands and numbers the session rows, so the first row is SessionRow1.
        /// </summary>
        private static int shots;

        public static int Main(string[] args)
        {
            bool emulator = Array.IndexOf(args, "--emulator") >= 0;
            // Relational operators bind tighter than ==, so this compares the two flag tests.
            // Giving both flags or neither prints the usage and exits with code 2.
            if (emulator == Array.IndexOf(args, "--platformlib") >= 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The host's lines go to output; the log (Debug.Log) goes to Console.Out.
            output = Console.Out;
            // Under --quiet the log is discarded; otherwise it goes through LogWriter to the same
            // console as the host lines.
            Console.SetOut(Array.IndexOf(args, "--quiet") >= 0 ? TextWriter.Null : new LogWriter(output));
            // The app's one install folder, unless --data picks another.
            string data = Arg(args, "--data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DalviRel"));
            // CreateDirectory does nothing if the folder exists, and persistentDataPath is set to
            // the absolute path.
            Directory.CreateDirectory(data);
            Application.persistentDataPath = Path.GetFullPath(data);

            // The security host is the scene's first object, so the wrapper exists before the About panel wakes.
            security = Make<SecurityWrapperService>("SecurityWrapperService");
            bool manual = Array.IndexOf(args, "--manual") >= 0;
            // --manual clears both flags; without it, connecting and arming are both on.
            security.options.AutoConnection = !manual;
            security.options.AutoArm = !manual;
            string services = Arg(args, "--services", null);
            // Without --services the network state is TransmissionStopped and the service URLs are
            // left as they were. With it, both URLs are built from the given base with its
            // trailing slashes removed, so each joined path has exactly one slash.
            security.networkState = services == null ? NetworkState.TransmissionStopped : NetworkState.Available;
            if (services != null)
            {
                security.options.MMSServiceUrl = services.TrimEnd('/') + "/comm/services/MMS.asmx/";
                security.options.ShotCounterServiceUrl = services.TrimEnd('/') + "/api4/device/session/";
            }
            if (emulator)
            {
                DebugData debugData = security.debugData;
                debugData.UseDeviceEmulator = true;
                debugData.UseMMSService = true;
                debugData.ESNNumber = Arg(args, "--serial", "REE321123456");
                // Only the exact word "true" counts as connected, so "True" or "yes" give 0. Every
                // other field of the new state is zero.
                debugData.RipeHelperState = new RIPEHelperState { isBoxConnected = Arg(args, "--connected", "true") == "true" ? 1 : 0 };
                // An unregistered unit: no member name.
                debugData.MmsData = new MMSData();
                // --shots must parse as a short (-32768 to 32767) in invariant culture. Any other
                // value throws here, before the scene is built.
                debugData.MmsData.TotalShotsTaken = short.Parse(Arg(args, "--shots", "0"), Inv);
                debugData.MmsData.TotalShotsTakenLastUpdatedDate = DateTime.Now.AddDays(-1);
            }
            // The game type name is matched ignoring case and defaults to PRACTICE; a name that is
            // not in the enum throws ArgumentException here.
            BuildScene((CGameManager.GAME_RULES_TYPE)Enum.Parse(typeof(CGameManager.GAME_RULES_TYPE), Arg(args, "--game", "PRACTICE"), true));

            output.WriteLine("example host: " + (emulator ? "emulated unit" : "PlatformLib stand-in") + ", services " + (services ?? "off") + ", data " + data);
            string line;
            // Reads until end of input. Run catches its own errors, so a bad line is reported and
            // reading goes on.
            while ((line = Console.In.ReadLine()) != null)
            {
                Run(line);
            }
            // Quit runs once, after the last line, and Main returns 0.
            PlayerLoop.Quit();
            output.WriteLine("end of input: quit");
            return 0;
        }

        /// <summary>
        /// The value is the word right after the flag. Example: "--shots 5" gives "5", but a
        /// trailing "--shots" with nothing after it gives the fallback.
        /// </summary>
        private static string Arg(string[] args, string name, string fallback)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        private static void Run(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // gaps between runs of it.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with '#' are skipped without being echoed.
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }
            // The echo marks which command produced the lines that follow it.
            output.WriteLine("> " + line.Trim());
            try
            {
                if (words[0] == "frames")
                {
                    // "frames" needs a count. Without one, words[1] throws
                    // IndexOutOfRangeException, which the catch below prints in full.
                    Frames(int.Parse(words[1], Inv));
                }
                else if (words[0] == "show")
                {
                    Show(words.Length > 1 ? words[1] : "");
                }
                else if (words[0] == "shot")
                {
                    Shot(words);
                }
                else if (words[0] == "unit" && words.Length > 1)
                {
                    // The remaining words, from the third on, are the method's arguments.
                    if (!Call(SecurityWrapperService.Wrapper._device, words[1], words[2..]))
                    {
                        output.WriteLine("the unit has no " + words[1] + " taking " + (words.Length - 2) + " argument(s)");
                    }
                }
                else if (words.Length > 1)
                {
                    // Any other line of two or more words means "object method arguments".
                    CallObject(words[0], words[1], words[2..]);
                }
                else
                {
                    output.WriteLine("unknown command");
                }
            }
            catch (Exception e)
            {
                // Format and argument errors print only their message. Any other exception prints
                // with its stack trace. Because Call rethrows the invoked method's own exception,
                // that exception's type is what decides here.
                output.WriteLine("error: " + (e is FormatException || e is ArgumentException ? e.Message : e.ToString()));
            }
        }

        /// <summary>
        /// Frames paced at Time.frameTime, as Unity's take their time: the unit and the services keep up.
        /// </summary>
        private static void Frames(int count)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 1; i <= count; i++)
            {
                PlayerLoop.Frame();
                // Each frame's deadline is measured from the start, so lateness does not pile up.
                // Example: with a frameTime of 0.02, frame 3 is due at 60 ms; at 45 ms elapsed it
                // sleeps 15, and past 60 ms it sleeps 0.
                Thread.Sleep(Math.Max(0, (int)(i * Time.frameTime * 1000 - clock.ElapsedMilliseconds)));
            }
        }

        /// <summary>
        /// What the game does with a measured shot: stores it, animates the readouts, adds its session row.
        /// </summary>
        private static void Shot(string[] words)
        {
            // isValid starts true, and "isValid=false" can override it.
            TFlightData flight = new TFlightData { isValid = true };
            for (int i = 1; i < words.Length; i++)
            {
                // Each word is "field=value", split at the first '=' only. Field names must match
                // public TFlightData fields exactly. Example: "shot totalSpeed=150.5 carry=230"
                // sets two floats.
                string[] nameValue = words[i].Split('=', 2);
                FieldInfo field = typeof(TFlightData).GetField(nameValue[0]);
                if (field == null || nameValue.Length < 2)
                {
                    throw new ArgumentException("not a TFlightData field: " + words[i]);
                }
                // bool fields take true/false; every other field is parsed as a float.
                field.SetValue(flight, field.FieldType == typeof(bool) ? bool.Parse(nameValue[1]) : float.Parse(nameValue[1], Inv));
            }
            // The flight is stored before the emulator flag is set, so the frame below sees both.
            // The readouts are animated after that frame.
            CFlightDataStorage.instance.AddFlight(flight);
            if (security.debugData.UseDeviceEmulator)
            {
                // The emulated unit reports it too.
                security.debugData.MakeShot = true;
            }
            PlayerLoop.Frame();
            NumericDisplays.instance.AnimateData();
            // Incremented before Row, so the first shot makes SessionRow1.
            shots++;
            SessionRow row = Row(shots);
            row.SetLabels(flight.totalSpeed, flight.clubSpeed, flight.launchAngle, flight.side, flight.backSpin, flight.sideSpin, flight.offline, flight.carry, flight.roll,
                shots.ToString(Inv), false, shots, flight);
            // The row's first SetRowLabel gets "Shot N" after SetLabels has run.
            row.GetComponentsInChildren<SetRowLabel>()[0].SetLabel("Shot " + shots);
        }

        /// <summary>
        /// A click or the game's call on the named object, active or not.
        /// </summary>
        private static void CallObject(string objectName, string method, string[] words)
        {
            // GameObject.Find is tried first. The fallback searches every built object, active or
            // not, and takes the earliest built one with that name. This matters for repeated
            // names such as "Label" or "Graph".
            GameObject target = GameObject.Find(objectName) ?? built.Find(g => g != null && g.name == objectName);
            if (target == null)
            {
                output.WriteLine("no object named " + objectName);
                return;
            }
            // Components are tried in their order on the object, and the first one with a matching
            // method takes the call.
            foreach (Component component in target.GetComponents<Component>())
            {
                if (Call(component, method, words))
                {
                    return;
                }
            }
            output.WriteLine(objectName + " has no " + method + " taking " + words.Length + " argument(s)");
        }

        /// <summary>
        /// Calls the target's method of that name that takes as many arguments as given (out and
        /// optional parameters aside), each converted to what it takes (true/false, a number, an enum
        /// name, text). Prints what it returns and its out values; false when the target has no such
        /// method.
        /// </summary>
        private static bool Call(object target, string name, string[] words)
        {
            // The walk goes from the runtime type up to object, so inherited private methods are
            // found. DeclaredOnly lists each method only at the level that declares it, so a
            // derived type's override is met before its base's version.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(Members | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != name)
                    {
                        continue;
                    }
                    ParameterInfo[] all = method.GetParameters();
                    int inputs = Array.FindAll(all, p => !p.IsOut).Length;
                    int required = Array.FindAll(all, p => !p.IsOut && !p.IsOptional).Length;
                    // Out parameters take no word, and optional ones may be left off. Example: for
                    // (int a, out string b, bool c = false), inputs is 2 and required is 1, so one
                    // or two words match and three skip to the next overload.
                    if (words.Length < required || words.Length > inputs)
                    {
                        continue;
                    }

                    object[] values = new object[all.Length];
                    for (int i = 0, next = 0; i < all.Length; i++)
                    {
                        if (all[i].IsOut)
                        {
                            continue;
                        }
                        // Omitted optional parameters get their declared defaults, and out slots
                        // stay null.
                        values[i] = next < words.Length ? Convert(words[next], all[i].ParameterType) : all[i].DefaultValue;
                        next++;
                    }
                    object result;
                    try
                    {
                        // After the call, reflection has written the out values into their slots
                        // in values, and the loop below prints them.
                        result = method.Invoke(target, values);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Rethrows the method's own exception with its original stack, so Run sees
                        // the real type rather than TargetInvocationException.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                    if (method.ReturnType != typeof(void))
                    {
                        Print("= ", result);
                    }
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i].IsOut)
                        {
                            Print(all[i].Name + " = ", values[i]);
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        private static object Convert(string word, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, word, true);
            }
            // Reference types get the word unchanged, which fits string parameters. Value types
            // are converted with invariant culture, so "1.5" becomes a float and "true" a bool.
            return type.IsValueType ? System.Convert.ChangeType(word, type, Inv) : word;
        }

        /// <summary>
        /// A value, or each item of a list (a unit by its boxName).
        /// </summary>
        private static void Print(string label, object value)
        {
            // Strings are enumerable characters, so they are kept out of the list form and print
            // whole.
            if (value is IEnumerable items && !(value is string))
            {
                output.WriteLine(label + "list:");
                foreach (object item in items)
                {
                    output.WriteLine("  " + (item is RIPECommBoxDataParamsType unit ? unit.boxName : System.Convert.ToString(item, Inv)));
                }
                return;
            }
            output.WriteLine(label + System.Convert.ToString(value, Inv));
        }

        /// <summary>
        /// The unit's events, as the app hears them.
        /// </summary>
        private static void HearTheUnit(SecurityWrapper.AbstractDevice unit)
        {
            // These handlers write to the host output, so unit events show even under --quiet.
            unit.OnDeviceReady += () => output.WriteLine("unit: ready");
            unit.OnDeviceArmed += () => output.WriteLine("unit: armed");
            unit.OnTriggerDetected += () => output.WriteLine("unit: trigger");
            unit.OnSpeedReady += speed => output.WriteLine("unit: speed " + speed.totalSpeed.ToString(Inv) + ", launch angle " + speed.launchAngle.ToString(Inv));
            unit.OnSpinReady += spin => output.WriteLine("unit: spin " + spin.totalSpin.ToString(Inv) + ", side spin " + spin.sideSpin.ToString(Inv));
            unit.OnShotReady += state => output.WriteLine("unit: shot ready");
        }

        /// <summary>
        /// The stand-in's listing, then the wrapper's state; with a prefix, only the objects whose path starts with it.
        /// </summary>
        private static void Show(string prefix)
        {
            bool keep = true;
            foreach (string line in PlayerLoop.DescribeScreen().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Unindented lines head an object and decide whether its indented lines that
                // follow are kept. An empty prefix matches every header.
                if (!line.StartsWith("  "))
                {
                    keep = line.StartsWith(prefix, StringComparison.Ordinal);
                }
                if (keep)
                {
                    // Splitting on '\n' alone leaves the '\r' of Windows line ends, so it is
                    // trimmed here.
                    output.WriteLine(line.TrimEnd('\r'));
                }
            }
            // With a prefix only the filtered listing is shown, and the wrapper summary is
            // skipped.
            if (prefix.Length > 0)
            {
                return;
            }

            SecurityWrapper wrapper = SecurityWrapperService.Wrapper;
            output.WriteLine("wrapper: connected=" + wrapper.IsConnected + " serial=" + wrapper.GetSerial() + " firmware=" + wrapper.GetFWVersion());
            MMSData m = wrapper.CurrentDeviceMMSData;
            if (m != null)
            {
                output.WriteLine("membership: name=" + m.MemberLastName + " pack=" + Day(m.MembershipPackDate) + " expires=" + Day(m.MembershipExpireDate)
                    + " firstUse=" + Day(m.FirstUseDate) + " shots=" + m.TotalShotsTaken + " shotsDate=" + Day(m.TotalShotsTakenLastUpdatedDate));
            }
            // A null MmsValidation means no licence result exists yet.
            output.WriteLine("licence: " + (wrapper.MmsValidation == null ? "not checked yet" : wrapper.MmsValidation + " | " + wrapper.Header + " | " + wrapper.Body));
            // Prints an empty value when the TotalShots key has never been saved.
            output.WriteLine("shot counts (saved): " + PlayerPrefs.GetString("TotalShots", ""));
        }

        private static string Day(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", Inv);
        }

        /// <summary>
        /// Each call makes a new object and registers it before parenting it. A component of T
        /// already on the new object is reused; otherwise one is added.
        /// </summary>
        private static T Make<T>(string name, Component parent = null) where T : Component, new()
        {
            GameObject go = new GameObject(name);
            built.Add(go);
            if (parent != null)
            {
                go.transform.parent = parent.transform;
            }
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        /// <summary>
        /// For fields that hold the GameObject rather than the component.
        /// </summary>
        private static GameObject Obj<T>(string name, Component parent) where T : Component, new()
        {
            return Make<T>(name, parent).gameObject;
        }

        /// <summary>
        /// Sets each named (serialized, maybe private) field to what make(name) builds.
        /// </summary>
        private static void Wire(object target, string names, Func<string, object> make)
        {
            // Names are split on single spaces. Each name must be a field of the target's type,
            // because GetField returns null otherwise and SetValue then throws
            // NullReferenceException.
            foreach (string name in names.Split(' '))
            {
                target.GetType().GetField(name, Members).SetValue(target, make(name));
            }
        }

        private static NumericData Dial(string name, Component parent)
        {
            NumericData dial = Make<NumericData>(name, parent);
            dial.valueLabel = Make<UILabel>("Value", dial);
            dial.titleLabel = Make<UILabel>("Title", dial);
            dial.unitLabel = Make<UILabel>("Unit", dial);
            return dial;
        }

        private static ArrowAnimation Arrow(string name, Component parent)
        {
            ArrowAnimation arrow = Make<ArrowAnimation>(name, parent);
            arrow.label = Obj<UILabel>("Label", arrow);
            arrow.ballArrow = Obj<UISprite>("BallArrow", arrow);
            arrow.arrow = Obj<UISprite>("Arrow", arrow);
            // The arrow, ball arrow and label positions are symmetric about zero for the left and
            // right sides.
            arrow.arrowLeftXPos = -50;
            arrow.arrowRightXPos = 50;
            arrow.ballArrowLeftXPos = -20;
            arrow.ballArrowRightXPos = 20;
            arrow.labelLeftXPos = -80;
            arrow.labelRightXPos = 80;
            return arrow;
        }

        /// <summary>
        /// A session table row (SessionRow1, SessionRow2, ...), as the game's table adds one a shot.
        /// </summary>
        private static SessionRow Row(int number)
        {
            // Rows are parented under sessionGraph and named by shot number, so a typed line can
            // address "SessionRow2".
            SessionRow row = Make<SessionRow>("SessionRow" + number, sessionGraph);
            Wire(row, "shotNum ballSpeedLabel clubSpeedLabel launchAngleLabel sideAngleLabel backSpinLabel sideSpinLabel offlineLabel carryLabel rollLabel totalLabel shotHandnessLabel",
                n => Make<UILabel>(n, row));
            row.parentGraph = sessionGraph;
            row.backgroundParent = Obj<UISprite>("Background", row);
            // Separate colours for even and odd rows; which one a row uses is decided by
            // SessionRow.
            row.evenRowColor = new Color(0.2f, 0.2f, 0.2f);
            row.oddRowColor = new Color(0.4f, 0.4f, 0.4f);
            SetRowLabel rowLabel = Make<SetRowLabel>("SetRowLabel", row);
            rowLabel.rowLabel = Make<UILabel>("Text", rowLabel);
            SessionRowLabel swatch = Make<SessionRowLabel>("SessionRowLabel", row);
            swatch.label = Make<UILabel>("Label", swatch);
            Wire(swatch, "swatchObject", n =>
            {
                UITexture texture = Make<UITexture>(n, swatch);
                // A 2 x 2 texture gives the swatch a main texture to work with.
                texture.mainTexture = new Texture2D(2, 2);
                return texture;
            });
            return row;
        }

        private static void BuildScene(CGameManager.GAME_RULES_TYPE game)
        {
            // Build order matters, because PlayerLoop.Begin wakes the objects in that order. The
            // data and game managers come first so later objects can find them.
            Make<ApplicationDataManager>("ApplicationDataManager");
            Make<CFlightDataStorage>("CFlightDataStorage");
            CGameManager gameManager = Make<CGameManager>("CGameManager");
            gameManager.isReplayReady = true;
            gameManager.currentGameType = game;
            MenuManager menus = Make<MenuManager>("MenuManager");

            NumericDisplayStatic side = Make<NumericDisplayStatic>("NumericDisplayStatic");
            Wire(side, "backSpin launchAngle ballSpeed clubSpeed sideAngle sideSpin mainDistanceDisplay secondaryDistanceDisplay avgTotal avgCarry offline spinAxis totalSpin",
                n => Dial(n, side));
            Wire(side, "sideSpinArrow sideAngleArrow offlineArrow spinAxisArrow", n => Arrow(n, side));
            side.deleteShotButton = Make<UIButton>("DeleteShot", side);
            side.deleteButtonLabel = Make<UILabel>("DeleteLabel", side.deleteShotButton);
            side.lineGraphManager = Make<LineGraphManager>("Graph", side);

            NumericDisplays hud = Make<NumericDisplays>("NumericDisplays");
            Wire(hud, "backSpin launchAngle ballSpeed clubSpeed sideAngle sideSpin secondaryDistanceDisplay avgTotal avgCarry totalSpin spinAxis practiceOffline challengeOffline practiceTotalYds challengeTotalYds",
                n => Dial(n, hud));
            Wire(hud, "sideSpinArrow sideAngleArrow spinAxisArrow practiceOfflineArrow challengeOfflineArrow", n => Arrow(n, hud));
            // The offline arrow shares the practice arrow object rather than getting one of its
            // own.
            hud.offlineArrow = hud.practiceOfflineArrow;
            Wire(hud, "launchArcArrow sideAngleArcArrow", n =>
            {
                ArcArrowAnimation arc = Make<ArcArrowAnimation>(n, hud);
                arc.startPosition = new Vector3(100, 0, 0);
                return arc;
            });
            // These arrays read fields that the Wire calls above set, so they must come after
            // them.
            hud.practicePanels = new[] { hud.practiceOffline.gameObject, hud.practiceTotalYds.gameObject, hud.practiceOfflineArrow.gameObject };
            hud.challengePanels = new[] { hud.challengeOffline.gameObject, hud.challengeTotalYds.gameObject, hud.challengeOfflineArrow.gameObject };
            hud.deleteShotButton = Make<UIButton>("DeleteShot", hud);
            hud.replayShotButton = Make<UIButton>("ReplayShot", hud);
            hud.siblingNumericDisplay = side;
            hud.lineGraphManager = Make<LineGraphManager>("Graph", hud);

            foreach (MonoBehaviour point in new MonoBehaviour[] { Make<OfflineArrowPoint>("OfflineArrowPoint"), Make<SideAngleArrowPoint>("SideAngleArrowPoint") })
            {
                Wire(point, "arrow", n => Make<UISprite>("Arrow", point));
            }
            SideSpinArrowPoint spin = Make<SideSpinArrowPoint>("SideSpinArrowPoint");
            spin.label = Obj<UILabel>("Label", spin);
            spin.ballArrow = Obj<UISprite>("BallArrow", spin);
            spin.arrow = Obj<UISprite>("Arrow", spin);
            // These positions are a tenth of the size of Arrow's, apart from the ball arrow's ±3.
            spin.arrowLeftXPos = -5;
            spin.arrowRightXPos = 5;
            spin.ballArrowLeftXPos = -3;
            spin.ballArrowRightXPos = 3;
            spin.labelLeftXPos = -9;
            spin.labelRightXPos = 9;

            AboutPanel about = Make<AboutPanel>("AboutPanel");
            Wire(about, "softwareVersionLabel unitSerialNumberLabel firmwareVersionLabel registeredToLabel", n => Make<UILabel>(n, about));
            Wire(about, "registerDeviceButton", n => Obj<UIButton>(n, about));

            // Rows are added one a shot.
            sessionGraph = Make<SessionGraph>("SessionGraph");

            // Slides in when it wakes.
            SlideInAndOut pauseMenu = Make<SlideInAndOut>("PauseMenu");
            Make<UIAnchor>("Anchor", pauseMenu);
            // PauseMenu sits on the same object as SlideInAndOut. Its graph object is not made
            // through Make, so only GameObject.Find can reach it.
            pauseMenu.gameObject.AddComponent<PauseMenu>().HUDOfflineGraph = new GameObject("HUDOfflineGraph");
            // Registered with MenuManager as an open menu.
            menus.menuStack.Add(pauseMenu);

            SliderToggle slider = Make<SliderToggle>("SliderToggle");
            slider.uiToggle = Make<UIToggle>("UIToggle", slider);
            // The slider starts in the on state.
            slider.uiToggle.value = true;
            slider.toggleSlidder = Make<UISprite>("Knob", slider);
            slider.onLabel = Make<UILabel>("On", slider);
            slider.offLabel = Make<UILabel>("Off", slider);
            slider.toggleBGOn = Obj<UISprite>("BGOn", slider);
            slider.toggleBGOff = Obj<UISprite>("BGOff", slider);
            Toggle toggle = Make<Toggle>("Toggle");
            toggle.toggleBGField = Obj<UISprite>("Field", toggle);
            toggle.toggleSwitch = Obj<UISprite>("Switch", toggle);
            toggle.toggleSwitch.GetComponent<UISprite>().width = 20;
            toggle.labelLeft = Make<UILabel>("Left", toggle);
            toggle.labelRight = Make<UILabel>("Right", toggle);
            ButtonSwitchColor button = Make<ButtonSwitchColor>("ButtonSwitchColor");
            Make<UISprite>("Image", button);
            button.buttonImage = Make<UISprite>("Highlight", button);
            // The highlight starts fully transparent.
            button.buttonImage.color = Color.clear;
            NumPlayerSelect players = Make<NumPlayerSelect>("NumPlayerSelect");
            Wire(players, "players02 players03 players04 players05 players06", n => Make<UIToggle>(n, players));
            Make<TargetPracticePreShotInerrupt>("TargetPracticePreShotInerrupt");

            // Awake and OnEnable in build order (the wrapper makes its unit there, so the unit is heard from the first frame), then the game sets the readouts up for its mode.
            PlayerLoop.Begin();
            HearTheUnit(SecurityWrapperService.Wrapper._device);
            // The panels for the chosen game type are set after Begin, and one frame runs before
            // the first input line is read.
            hud.SetPanels();
            PlayerLoop.Frame();
        }
    }

    /// <summary>
    /// The log as it comes, without the NULs some wrapper lines carry (the unit's memory is logged whole).
    /// </summary>
    public sealed class LogWriter : TextWriter
    {
        /// <summary>
        /// The writer that receives the log with its NULs removed; its Encoding is reported as this
        /// writer's own.
        /// </summary>
        private readonly TextWriter to;

        public LogWriter(TextWriter to)
        {
            this.to = to;
        }

        public override System.Text.Encoding Encoding
        {
            get { return to.Encoding; }
        }

        public override void Write(char c)
        {
            // Single characters are dropped when NUL, so character-by-character writes are
            // filtered too.
            if (c != '\0')
            {
                to.Write(c);
            }
        }

        public override void Write(string s)
        {
            // A null string is passed through as null, and the target writer handles it.
            to.Write(s?.Replace("\0", ""));
        }

        public override void WriteLine(string s)
        {
            to.WriteLine(s?.Replace("\0", ""));
        }
    }
}
