using System.Diagnostics;
using UnityEngine;

namespace Kerbcast
{
	// What the per-frame hide work costs, totalled per frame and logged every
	// LogSeconds.
	//
	// collect covers finding what is to be hidden: gathering the renderer set
	// of a craft. toggle covers the loop that turns the gathered renderers on
	// or off, with the number of craft and renderers it touched.
	static class HideCost
	{
		const float LogSeconds = 10f;

		static long s_collect, s_toggle;
		static int s_toggles, s_renderers;
		static int s_frames;
		static int s_frame = -1;
		static double s_sumMs, s_maxMs, s_collectMs, s_toggleMs;
		static long s_sumToggles, s_sumRenderers;
		static float s_loggedAt;

		// The craft set is prepared: from the renderer gathering to the toggle loop.
		public static void Prepared(long collect)
		{
			// Frame comes first, so the cost lands in this frame's totals and not the one before.
			Frame();
			s_collect += collect;
		}

		// The craft set is in place: the toggled renderers are on or off.
		public static void Toggled(long ticks, int craft, int renderers)
		{
			Frame();
			s_toggle += ticks;
			s_toggles += craft;
			s_renderers += renderers;
		}

		/// <summary>
		/// With a Frequency of 10,000,000, 25,000 ticks give 2.5 ms.
		/// </summary>
		static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

		static void Frame()
		{
			int f = Time.frameCount;
			if (f == s_frame) return;
			// The first call has no frame to close. A frame with no call at all is never counted.
			if (s_frame >= 0)
			{
				double ms = Ms(s_collect + s_toggle);
				s_frames++;
				s_sumMs += ms;
				if (ms > s_maxMs) s_maxMs = ms;
				s_collectMs += Ms(s_collect);
				s_toggleMs += Ms(s_toggle);
				s_sumToggles += s_toggles;
				s_sumRenderers += s_renderers;
			}
			s_frame = f;
			s_collect = s_toggle = 0;
			s_toggles = s_renderers = 0;

			float now = Time.realtimeSinceStartup;
			// s_loggedAt starts at 0, so the first log can come once ten seconds have passed since
			// startup and a frame has closed.
			if (s_frames == 0 || now - s_loggedAt < LogSeconds) return;
			// Invariant culture, so the log always uses a point as the decimal separator.
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			double msPerToggle = s_sumToggles > 0 ? s_toggleMs / s_sumToggles : 0;
			UnityEngine.Debug.Log("[Kerbcast][PICTURE] hide cost over " + s_frames + " frames: meanMs=" + (s_sumMs / s_frames).ToString("F4", inv) +
				" maxMs=" + s_maxMs.ToString("F4", inv) +
				" collectMs/frame=" + (s_collectMs / s_frames).ToString("F4", inv) +
				" toggleMs/frame=" + (s_toggleMs / s_frames).ToString("F4", inv) +
				" msPerCraftToggle=" + msPerToggle.ToString("F4", inv) +
				" craftToggles/frame=" + ((double)s_sumToggles / s_frames).ToString("F2", inv) +
				" renderers/frame=" + ((double)s_sumRenderers / s_frames).ToString("F0", inv));
			s_loggedAt = now;
			s_frames = 0;
			s_sumMs = s_maxMs = s_collectMs = s_toggleMs = 0;
			s_sumToggles = s_sumRenderers = 0;
		}
	}
}
