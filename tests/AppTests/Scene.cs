/*
 * Base fixture for the app tests. The constructor and Dispose both reset the PlayerLoop, so
 * objects and frame callbacks from one test do not carry into the next. Test parallelization is
 * disabled for the assembly because that loop is static and shared. The helpers create components
 * on fresh GameObjects, parent them, set fields by reflection, and assemble dials, arrows and
 * flight data for tests to check.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppTests
{
	/// <summary>Builds objects and wires fields as a scene file would; every test starts from an empty loop.</summary>
	public abstract class SceneTest : IDisposable
	{
		protected SceneTest() { PlayerLoop.Reset(); }
		public void Dispose() { PlayerLoop.Reset(); }

		protected static T Make<T>(string name, Component parent = null) where T : Component, new()
		{
			GameObject go = new GameObject(name);
			if (parent != null) go.transform.parent = parent.transform;
			// GetComponent is tried first so a component the GameObject already carries is reused;
			// AddComponent runs only when it returns null.
			return go.GetComponent<T>() ?? go.AddComponent<T>();
		}

		/// <summary>Sets a serialized field, private ones included.</summary>
		protected static void Wire(object target, string field, object value)
		{
			// Instance fields of any visibility are found, but static fields are not. An unknown
			// name leaves f null, so SetValue throws and the test fails.
			FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			f.SetValue(target, value);
		}

		protected static NumericData Dial(string name, Component parent = null)
		{
			NumericData d = Make<NumericData>(name, parent);
			d.valueLabel = Make<UILabel>("Value", d);
			d.titleLabel = Make<UILabel>("Title", d);
			d.unitLabel = Make<UILabel>("Unit", d);
			return d;
		}

		protected static ArrowAnimation Arrow(string name, Component parent = null)
		{
			ArrowAnimation a = Make<ArrowAnimation>(name, parent);
			a.label = Make<UILabel>("Label", a).gameObject;
			a.ballArrow = Make<UISprite>("BallArrow", a).gameObject;
			a.arrow = Make<UISprite>("Arrow", a).gameObject;
			// Each left and right pair is symmetric about zero: -50/50 for the arrow, -20/20 for
			// the ball arrow and -80/80 for the label.
			a.arrowLeftXPos = -50; a.arrowRightXPos = 50;
			a.ballArrowLeftXPos = -20; a.ballArrowRightXPos = 20;
			a.labelLeftXPos = -80; a.labelRightXPos = 80;
			return a;
		}

		protected static float Alpha(GameObject go) { return go.GetComponent<UIWidget>().alpha; }

		/// <summary>
		/// Only carry, roll and offline are required. Back spin, total spin, launch angle and both
		/// speeds are fixed, so shots built here differ only in the arguments passed.
		/// </summary>
		protected static TFlightData Shot(float carry, float roll, float offline, float side = -2.6f, float sideSpin = -400, float spinAxis = 5, bool valid = true)
		{
			return new TFlightData {
				carry = carry, roll = roll, offline = offline, side = side, sideSpin = sideSpin, backSpin = 3000,
				spinAxis = spinAxis, totalSpin = 3100, launchAngle = 12, totalSpeed = 140, clubSpeed = 95, isValid = valid
			};
		}
	}
}
