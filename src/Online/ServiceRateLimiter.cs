using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Allows a number of service calls per period, as the services' rate limits do.
/// </summary>
public class ServiceRateLimiter
{
    private readonly int callsPerPeriod;
    private readonly float periodSeconds;
    private readonly Queue<DateTime> calls = new Queue<DateTime>();

    public ServiceRateLimiter(int callsPerPeriod, float periodSeconds)
    {
        this.callsPerPeriod = callsPerPeriod;
        this.periodSeconds = periodSeconds;
    }

    /// <summary>
    /// True while the calls of the last period have used up its allowance.
    /// </summary>
    public bool IsCoolingDown
    {
        get
        {
            ForgetExpired();
            return calls.Count >= callsPerPeriod;
        }
    }

    /// <summary>
    /// Waits until a call is allowed, then counts it.
    /// </summary>
    public async Task QueueUntilCooldown()
    {
        if (IsCoolingDown)
        {
            TimeSpan wait = calls.Peek().AddSeconds(periodSeconds) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            ForgetExpired();
        }

        calls.Enqueue(DateTime.UtcNow);
    }

    private void ForgetExpired()
    {
        while (calls.Count > 0 && (DateTime.UtcNow - calls.Peek()).TotalSeconds >= periodSeconds)
            calls.Dequeue();
    }
}
