using System;

namespace Kerbcast {
	/// <summary>
	/// Pure math for the commandable camera, kept free of Unity scene state so the
	/// pointing logic can be unit-tested headlessly.
	/// </summary>
	internal sealed class AimSlew {
		// Gimbal limits: 45 °/s and 90 °/s².
		public const double MaxRateDegPerS = 45.0;
		public const double AccelDegPerS2 = 90.0;
		public const double SnapAfterS = 1.0;
		// Slew floor as a fraction of the field of view: a smaller residual counts as on target.
		public const double MinOffsetFieldFraction = 0.0002314814814814815;

		// On a jump, learn target velocity only when the predicted view lands within
		// this fraction of the field.
		public const double LearnFieldFraction = 0.02;
		// Before any target rate is known, a jump within half a field is taken at once.
		public const double FirstLearnFields = 0.5;

		private const double Deg2Rad = Math.PI / 180.0;

		private bool _has;
		private DVec3 _lastAim;
		private DVec3 _lastView;
		private DVec3 _rate;      // target angular velocity, rotation per unit of dut
		private bool _rateKnown;
		private DVec3 _offset;    // the residual angular error being worked off, rad
		private double _speed;       // current slew speed

		private readonly FrameStep _frames;
		private readonly bool _learnsFrames;  // normalize dt by a clean stream's own spacing

		public AimSlew() : this(new FrameStep(1.0), true) { }
		public AimSlew(FrameStep frames) : this(frames, false) { }
		private AimSlew(FrameStep frames, bool learns) { _frames = frames; _learnsFrames = learns; }

		/// <summary>Residual pointing error not yet slewed off, rad.</summary>
		public double OffsetRad { get { return _offset.Magnitude; } }
		/// <summary>True while still slewing onto a new target.</summary>
		public bool Slewing { get { return _offset.Magnitude > 0.0; } }

		public void Reset() { _has = false; _rate = _offset = default(DVec3); _rateKnown = false; _speed = 0.0; }

		/// <summary>
		/// Gimbal pointing for `aim`.
		///
		/// The first call, or one with an implausible dt, restarts and points straight
		/// at `aim`. Before any target rate is known, a jump within half a field is
		/// taken at once. Any other jump starts a slew from the previous view, advanced
		/// by the learnt target rate when the clock allows, and that slew is worked off
		/// within the gimbal's rate and acceleration limits.
		/// </summary>
		public DVec3 Step(DVec3 aim, double dt, double dut, bool jumped, double fovDeg) {
			// Negative, NaN or longer than a second: no usable stream.
			if (!_has || !(dt >= 0.0) || dt > 1.0) { Reset(); _has = true; _lastAim = _lastView = aim; return aim; }
			double fieldRad = fovDeg * Deg2Rad;
			DVec3 moved = RotationVector(_lastAim, aim);
			// Zero, negative or NaN dut never learns a rate and never advances the prediction.
			bool calibrated = dut > 0.0;
			if (jumped && !_rateKnown && moved.Magnitude <= FirstLearnFields * fieldRad) {
				// Take the jump whole, and learn its rate if the clock allows.
				if (calibrated) Learn(moved, dut);
				_offset = default(DVec3);
				_speed = 0.0;
			} else {
				if (jumped) {
					DVec3 next = calibrated ? Turn(_lastView, _rate * dut) : _lastView;
					// Offset runs from aim to the prediction, so the view starts there and closes
					// on aim.
					_offset = RotationVector(aim, next);
					// Learn the rate only when the prediction already lands close to the request.
					if (calibrated && _offset.Magnitude < LearnFieldFraction * fieldRad) Learn(moved, dut);
					if (_offset.Magnitude < MinOffsetFieldFraction * fieldRad) _offset = default(DVec3);
					// A finished slew starts the next one from rest.
					if (_offset.Magnitude == 0.0) _speed = 0.0;
				} else if (calibrated) Learn(moved, dut);
			}

			// Integration step: learnt from the stream's own spacing, or clipped by the
			// supplied frame step.
			double frameDt = _learnsFrames ? _frames.Next(dt) : _frames.Clip(dt);

			// The slew's own residual error: rate-limited (45 °/s), and
			// acceleration-limited through the profile's own square-root-of-distance braking
			// curve, so speed ramps up at 90 °/s² and brakes only when the remaining angle
			// demands it.
			double mag = _offset.Magnitude;
			if (mag > 0.0) {
				const double accel = AccelDegPerS2 * Deg2Rad;
				const double rateMax = MaxRateDegPerS * Deg2Rad;
				// Braking curve v = √(2·a·d): 10° left allows √(2·90·10) ≈ 42.4 °/s; from 11.25°
				// up the 45 °/s cap rules.
				double vMax = Math.Min(rateMax, Math.Sqrt(2.0 * accel * mag));
				// At 60 frames per second the speed climbs 1.5 °/s per frame.
				_speed = Math.Min(_speed + accel * frameDt, vMax);
				// Scaling keeps the offset's axis and shortens only its angle.
				double advance = mag - _speed * frameDt;
				if (advance <= 0.0) {
					// Reached within a frame: snap. The profile brakes to arrival already,
					// so this is the normal landing, not an overshoot.
					_offset = default(DVec3);
					_speed = 0.0;
				} else _offset *= advance / mag;
			}
			DVec3 view = Turn(aim, _offset);
			// The slewed view, not aim, is kept, so the next jump predicts from where the camera
			// really pointed.
			_lastAim = aim; _lastView = view;
			return view;
		}

		/// <summary>
		/// Example: 0.01 rad moved over dut 0.5 gives a rate of 0.02 rad per unit dut.
		/// </summary>
		private void Learn(DVec3 moved, double dut) { _rate = moved * (1.0 / dut); _rateKnown = true; }

		/// <summary>Rotation vector (axis × angle) taking `from` to `to`: a = from × to, θ = atan2(|a|, from·to).</summary>
		internal static DVec3 RotationVector(DVec3 from, DVec3 to) {
			DVec3 c = DVec3.Cross(from, to);
			double s = c.Magnitude, theta = Math.Atan2(s, DVec3.Dot(from, to));
			// Covers equal directions and a zero vector, where atan2(0, 0) is 0.
			if (theta == 0.0) return default(DVec3);
			// Opposite directions leave no cross product; any perpendicular axis serves, so X is
			// crossed unless from lies near X.
			if (s < 1e-12) { c = DVec3.Cross(from, Math.Abs(from.X) < 0.9 ? new DVec3(1.0, 0, 0) : new DVec3(0, 1.0, 0)); s = c.Magnitude; }
			return c * (theta / s);
		}

		// Rotate v by the rotation vector r (Rodrigues), a no-op when r is zero.
		private static DVec3 Turn(DVec3 v, DVec3 r) {
			double theta = r.Magnitude;
			return theta > 0.0 ? CommandCameraMath.RotateAbout(v, r * (1.0 / theta), theta) : v;
		}
	}
}
