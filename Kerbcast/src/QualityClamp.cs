using System;

namespace Kerbcast {
/// <summary>
/// The fairness clamp's mapping from a level index to a render scale. Level 0 is
/// always 1.0 (full requested resolution); deeper levels shrink by a quarter of
/// full per step.
/// </summary>
public static class QualityClamp {
    /// <summary>The codec's frame granularity, in pixels.</summary>
    public const int FrameAlignment = 16;

    /// <summary>
    /// Per-level render scales, indexed by the level index: level 0 is 1.0 (full),
    /// level 1 is 0.75, level 2 is 0.5, and level 3 is 0.25.
    /// </summary>
    public static readonly float[] ViewerScales = { 1f, 0.75f, 0.5f, 0.25f };

    public static int MaxViewerLevel => ViewerScales.Length - 1;

    public static int ClampViewerLevel(int level)
        => level < 0 ? 0 : (level > MaxViewerLevel ? MaxViewerLevel : level);

    /// <summary>
    /// The shared shed scale and a viewer's own step, whichever is coarser.
    /// </summary>
    public static float EffectiveScale(float shedScale, int viewerLevel)
        => Math.Min(shedScale, ViewerScales[ClampViewerLevel(viewerLevel)]);

    /// <summary>
    /// One axis's rounding down to the codec's frame granularity, never below one frame.
    /// </summary>
    public static int AlignDown(int v) {
        // Clearing the low four bits rounds down to a multiple of 16, e.g. 1000 becomes 992.
        int alignedDown = v & ~15;          // 16 is a power of two
        return alignedDown >= FrameAlignment ? alignedDown : FrameAlignment;
    }

    /// <summary>Rounds up to the codec frame granularity, never below one frame.</summary>
    static int AlignUp(double v) {
        // Ceiling then multiply, e.g. 100.5 gives 112; the floor of 16 also covers zero and
        // negatives.
        int alignedUp = (int)Math.Ceiling(v / FrameAlignment) * FrameAlignment;
        return alignedUp >= FrameAlignment ? alignedUp : FrameAlignment;
    }

    /// <summary>
    /// One axis's scaled dimension, rounded to the frame granularity.
    /// </summary>
    public static int ScaleDimension(int operatorDim, float scale)
        => AlignDown((int)(operatorDim * scale));

    /// <summary>
    /// The scaled size for an operator size: the smallest frame-aligned cover of the scaled
    /// request, within the operator's own limits and close to the operator's aspect. A
    /// non-positive operator size scales each axis on its own.
    /// </summary>
    public static (int width, int height) ScaleSize(int operatorW, int operatorH, float scale) {
        if (operatorW <= 0 || operatorH <= 0)
            return (ScaleDimension(operatorW, scale), ScaleDimension(operatorH, scale));
        // The scale is raised so neither axis falls below the encoder's minimum, and
        // never past full size.
        double eff = Math.Min(1.0, Math.Max(Math.Max(MinEncodeDimension / (double)operatorW,
            MinEncodeDimension / (double)operatorH), scale));
        return AlignedCover(operatorW * eff, operatorH * eff,
            operatorW, operatorH, operatorW / (double)operatorH);
    }

    /// <summary>
    /// The smallest frame-aligned size covering a target, within the limits and within one
    /// percent of the aspect. Heights are searched upward from the target's frame. The
    /// first fit is the answer. When none fits, <see cref="AlignedDown"/> decides.
    /// </summary>
    public static (int width, int height) AlignedCover(double wantW, double wantH, int limitW, int limitH, double aspect) {
        int maxW = AlignDown(limitW), maxH = AlignDown(limitH);
        // The width must cover the requested width, less the slack.
        double wantCap = wantW - CoverSlackPx;
        // The search starts at the aligned target height less slack and grows a frame per step up
        // to the limit.
        for (int h = AlignUp(wantH - CoverSlackPx); h <= maxH; h += FrameAlignment) {
            double aspectWidth = h * aspect;
            int cover = AlignUp(Math.Max(wantCap, aspectWidth * 0.99));
            // The width must fit the limit and stay within one percent above the aspect-true
            // width.
            if (cover <= maxW && cover <= aspectWidth * 1.01)
                return (cover, h);
        }
        return AlignedDown(wantW, wantH, limitW, limitH, aspect);
    }

    /// <summary>
    /// The largest frame-aligned size at or below both the request and the limits that
    /// keeps the aspect within one percent. The height steps down a frame at a time, a
    /// few steps at most, and stops at the encoder's minimum. When nothing fits, the
    /// aligned request clipped to the limits is returned.
    /// </summary>
    public static (int width, int height) AlignedDown(double wantW, double wantH, int limitW, int limitH, double aspect) {
        // The request is truncated, and both axes are clipped to the limits before aligning.
        int maxW = AlignDown(Math.Min((int)wantW, limitW)), maxH = AlignDown(Math.Min((int)wantH, limitH));
        for (int step = 0; step < DownSteps; step++) {
            int h = maxH - step * FrameAlignment;
            if (h < MinEncodeDimension) break;
            double aspectWidth = h * aspect;
            int fit = Math.Min(maxW, AlignDown((int)(aspectWidth * 1.01)));
            // A width too small or more than one percent narrower than the aspect skips to the
            // next lower height.
            if (fit < MinEncodeDimension || fit < aspectWidth * 0.99) continue;
            return (fit, h);
        }
        // The clipped, aligned request; its aspect may be off by more than one percent.
        return (maxW, maxH);
    }

    /// <summary>The height steps searched before falling back to the clipped request.</summary>
    const int DownSteps = 3;
    public const int MinEncodeDimension = 128;
    const double ShapeTolerance = 0.01;
    const double CoverSlackPx = 2.0;
}
}
