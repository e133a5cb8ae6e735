using Taltenor.Core;
using System;

namespace Taltenor.Core.Presence;


/// <summary>Picks a dropped socket's reconnect delay: 0.5s doubling up to 30s.</summary>
public struct ReconnectBackoff
{
    public const double Ceiling = 30;

    public const double Base = 0.5;

    public const int MaximumExponent = 6;

    /// <summary>
    /// As a struct, every copy counts separately, and calling NextDelay through a readonly field
    /// mutates a defensive copy and never advances.
    /// </summary>
    private int _attempt;

    public int Attempt
    {
        readonly get
        {
            return _attempt;
        }


        private set
        {
            _attempt = value;
        }


    }


    /// <summary>The seconds to wait before the next attempt, and counts it.</summary>
    public double NextDelay()
    {
        // Capping the exponent at 6 bounds the power as attempts grow. The delays run 0.5, 1, 2,
        // 4, 8, 16, then 30, since 0.5 × 64 = 32 is clipped.
        int exponent = Math.Min(this.Attempt, MaximumExponent);
        Attempt = this.Attempt + 1;
        return Math.Min(Ceiling, (Base * Math.Pow(2, exponent)));
    }



    /// <summary>A successful connect ends the retreat, so the next delay is short again.</summary>
    public void Reset()
    {
        Attempt = 0;
    }


}
