/*
 * Throttles outgoing requests in three stages. A per-key RateLimiter decides how long each request
 * must wait for its rate budget, and a shared SemaphoreSlim caps how many requests are in flight.
 * A 429 response is then retried after a delay taken from Retry-After or from the options.
 * SendAsync loops, so each retry goes back through the rate wait and the concurrency wait like a
 * new request. RateLimiter instances are created on first use per key and kept for the handler's
 * lifetime. Each serialises its own bookkeeping with a private lock and runs either a token bucket
 * or a sliding window of timestamps.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace Lorvivio.Connector.RateLimiting;

/// <summary>
/// A DelegatingHandler that implements rate limiting with request queuing,
/// exponential backoff, and Retry-After header support.
/// </summary>
public class RateLimitingHandler : DelegatingHandler, IDisposable
{
    private readonly RateLimitOptions _options;
    private readonly SemaphoreSlim _concurrencyLimiter;
    /// <summary>
    /// One limiter per key from GetRateLimitKey; all share the same options, so every key gets the
    /// same rate.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateLimiter> _limiters = new();
    /// <summary>
    /// Requests waiting for a concurrency slot, bounded by MaxQueueSize.
    /// </summary>
    private int _queuedRequests;
    private bool _disposed;

    /// <summary>
    /// Creates a new RateLimitingHandler with the specified options.
    /// </summary>
    public RateLimitingHandler(RateLimitOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A non-positive MaxConcurrentRequests gives int.MaxValue slots, which in practice removes
        // the cap; the default 5 gives five slots with a maximum of five.
        _concurrencyLimiter = _options.MaxConcurrentRequests > 0
            ? new SemaphoreSlim(_options.MaxConcurrentRequests, _options.MaxConcurrentRequests)
            : new SemaphoreSlim(int.MaxValue);
    }

    /// <summary>
    /// Creates a new RateLimitingHandler with the specified options and inner handler.
    /// </summary>
    public RateLimitingHandler(RateLimitOptions options, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        // Repeats the first constructor's setup, with the inner handler given to
        // DelegatingHandler.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _concurrencyLimiter = _options.MaxConcurrentRequests > 0
            ? new SemaphoreSlim(_options.MaxConcurrentRequests, _options.MaxConcurrentRequests)
            : new SemaphoreSlim(int.MaxValue);
    }

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Disabled or bypassed requests skip the limiter, the semaphore and the 429 retry.
        if (!_options.Enabled || ShouldBypass(request))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var key = GetRateLimitKey(request);
        // The limiter for a key is created on first use and reused afterwards; with no key
        // generator, every request shares one limiter.
        var limiter = _limiters.GetOrAdd(key, _ => new RateLimiter(_options));

        // Wait for rate limit slot
        var retryCount = 0;
        // Each pass is one attempt; it repeats only through continue, after a 429 that is below
        // the retry limit.
        while (true)
        {
            // The limiter has already counted this request when it returns the delay, so the
            // caller sleeps for it rather than asking again.
            var waitTime = await limiter.WaitForTokenAsync(cancellationToken);

            if (waitTime > TimeSpan.Zero)
            {
                // QueuePosition is the limiter's timestamp count; in token-bucket mode that queue
                // is never filled, so it reads 0.
                _options.OnRateLimited?.Invoke(new RateLimitEvent
                {
                    Request = request,
                    Delay = waitTime,
                    QueuePosition = limiter.QueueLength,
                    Reason = RateLimitReason.RequestsPerSecond
                });

                // Cancellation during this delay throws before any concurrency slot is taken.
                await Task.Delay(waitTime, cancellationToken);
            }

            // Wait for concurrency slot; a request that finds none free joins the queue, unless
            // MaxQueueSize requests are already waiting.
            var acquired = _concurrencyLimiter.Wait(0);
            var queueFull = false;
            if (!acquired)
            {
                queueFull = Interlocked.Increment(ref _queuedRequests) > _options.MaxQueueSize;
                try
                {
                    acquired = !queueFull && await _concurrencyLimiter.WaitAsync(_options.QueueTimeout, cancellationToken);
                }
                finally
                {
                    Interlocked.Decrement(ref _queuedRequests);
                }
            }

            if (!acquired)
            {
                // Reached when the queue is full or no slot frees within QueueTimeout, 30 s by
                // default. The rate budget already taken for this attempt is not given back.
                _options.OnRequestRejected?.Invoke(request);
                throw new RateLimitExceededException(queueFull
                    ? "Request rejected because the queue is full"
                    : "Request timed out waiting for available slot");
            }

            try
            {
                // The send runs while holding a concurrency slot, and the finally below releases
                // it whether the call returns, throws or retries.
                var response = await base.SendAsync(request, cancellationToken);

                // Check for 429 Too Many Requests
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // With MaxRetryOn429 = 3, a server that keeps answering 429 is called four
                    // times and the fourth 429 is returned to the caller; a value of 0 disables
                    // retries.
                    if (retryCount >= _options.MaxRetryOn429)
                    {
                        return response;
                    }

                    retryCount++;
                    var retryAfter = GetRetryAfterDelay(response);

                    _options.OnRateLimited?.Invoke(new RateLimitEvent
                    {
                        Request = request,
                        Delay = retryAfter,
                        Reason = RateLimitReason.ServerRateLimited
                    });

                    // The discarded 429 response is disposed before waiting. The concurrency slot
                    // stays held during this delay and is released by the finally when continue
                    // leaves the try.
                    response.Dispose();
                    await Task.Delay(retryAfter, cancellationToken);
                    // Restarts from the rate wait, so a retry consumes another rate token and
                    // acquires a slot again.
                    continue;
                }

                return response;
            }
            finally
            {
                _concurrencyLimiter.Release();
            }
        }
    }

    /// <summary>
    /// Tests the full URI string, scheme and host included, unlike the telemetry exclusion, which
    /// tests only the path. The default list is empty, so nothing is bypassed.
    /// </summary>
    private bool ShouldBypass(HttpRequestMessage request)
    {
        var path = request.RequestUri?.ToString() ?? "";

        foreach (var pattern in _options.BypassPatterns)
        {
            if (Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The returned string becomes a dictionary key; a generator returning the host, for example,
    /// gives each host its own budget.
    /// </summary>
    private string GetRateLimitKey(HttpRequestMessage request)
    {
        if (_options.RateLimitKeyGenerator is not null)
        {
            return _options.RateLimitKeyGenerator(request);
        }

        // Default: all requests share a global key
        return "global";
    }

    /// <summary>
    /// Worked cases with the defaults (1 s default, 60 s cap): Retry-After 120 gives 60 s,
    /// Retry-After 5 gives 5 s, a date already past gives 1 s, and no header gives 1 s.
    /// </summary>
    private TimeSpan GetRetryAfterDelay(HttpResponseMessage response)
    {
        if (!_options.RespectRetryAfterHeader)
        {
            return _options.DefaultRetryAfterDelay;
        }

        // Check Retry-After header
        if (response.Headers.RetryAfter is not null)
        {
            // Retry-After can be either a date or seconds
            if (response.Headers.RetryAfter.Delta.HasValue)
            {
                var delta = response.Headers.RetryAfter.Delta.Value;
                return delta > _options.MaxRetryAfterDelay
                    ? _options.MaxRetryAfterDelay
                    : delta;
            }

            if (response.Headers.RetryAfter.Date.HasValue)
            {
                var retryDate = response.Headers.RetryAfter.Date.Value;
                var delay = retryDate - DateTimeOffset.UtcNow;

                if (delay < TimeSpan.Zero)
                {
                    delay = _options.DefaultRetryAfterDelay;
                }

                return delay > _options.MaxRetryAfterDelay
                    ? _options.MaxRetryAfterDelay
                    : delay;
            }

            // A header carrying neither form falls back to the default, capped by
            // MaxRetryAfterDelay.
            return _options.DefaultRetryAfterDelay > _options.MaxRetryAfterDelay
                ? _options.MaxRetryAfterDelay
                : _options.DefaultRetryAfterDelay;
        }

        return _options.DefaultRetryAfterDelay;
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Disposes the semaphore and every limiter created so far.
        if (!_disposed && disposing)
        {
            _concurrencyLimiter.Dispose();
            foreach (var limiter in _limiters.Values)
            {
                limiter.Dispose();
            }
            _disposed = true;
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Token bucket rate limiter implementation.
/// </summary>
internal class RateLimiter : IDisposable
{
    private readonly RateLimitOptions _options;
    /// <summary>
    /// Serialises refill and delay calculation for callers sharing this limiter; it is held only
    /// for the calculation, not for the delay.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Used only in sliding-window mode. Entries are start times of admitted requests, and some are
    /// stamped in the future as reservations.
    /// </summary>
    private readonly Queue<DateTimeOffset> _requestTimestamps = new();
    private double _tokens;
    private DateTimeOffset _lastRefill;
    private bool _disposed;

    public int QueueLength => _requestTimestamps.Count;

    /// <summary>
    /// The bucket starts full, so at 10 per second the first 10 requests pass with no delay.
    /// </summary>
    public RateLimiter(RateLimitOptions options)
    {
        _options = options;
        _tokens = options.MaxRequestsPerSecond;
        _lastRefill = DateTimeOffset.UtcNow;
    }

    public async Task<TimeSpan> WaitForTokenAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);

        try
        {
            // Refill runs in both modes, though only the token bucket reads the token count.
            RefillTokens();

            if (_options.UseSlidingWindow)
            {
                return CalculateSlidingWindowDelay();
            }

            return CalculateTokenBucketDelay();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Example at 10 per second: 0.25 s since the last refill adds 2.5 tokens, capped at 10.
    /// </summary>
    private void RefillTokens()
    {
        var now = DateTimeOffset.UtcNow;
        var elapsed = now - _lastRefill;
        var tokensToAdd = elapsed.TotalSeconds * _options.MaxRequestsPerSecond;

        _tokens = Math.Min(_options.MaxRequestsPerSecond, _tokens + tokensToAdd);
        _lastRefill = now;
    }

    /// <summary>
    /// Example at 10 per second with 0.4 tokens: 0.6 tokens are missing, so the delay is 0.06 s.
    /// The balance drops to -0.6, because the waiting request has reserved its token, so the next
    /// waiter is delayed 0.1 s more.
    /// </summary>
    private TimeSpan CalculateTokenBucketDelay()
    {
        if (_tokens >= 1)
        {
            _tokens -= 1;
            return TimeSpan.Zero;
        }

        // Calculate how long until a token is available
        var tokensNeeded = 1 - _tokens;
        var delay = TimeSpan.FromSeconds(tokensNeeded / _options.MaxRequestsPerSecond);
        _tokens -= 1;

        return delay;
    }

    private TimeSpan CalculateSlidingWindowDelay()
    {
        var now = DateTimeOffset.UtcNow;
        var windowStart = now - _options.WindowSize;

        // Remove old timestamps
        while (_requestTimestamps.Count > 0 && _requestTimestamps.Peek() < windowStart)
        {
            // Entries older than the window start are dropped; entries stamped in the future stay
            // until time passes them.
            _requestTimestamps.Dequeue();
        }

        // Check if we can make a request
        var maxRequests = Math.Max(1, (int)(_options.MaxRequestsPerSecond * _options.WindowSize.TotalSeconds));

        // The cap is MaxRequestsPerSecond times the window in seconds, floored and at least 1. At
        // 10 per second over 1 s it allows 10; at 0.5 per second over 1 s the product floors to 0
        // and becomes 1.
        if (_requestTimestamps.Count < maxRequests)
        {
            _requestTimestamps.Enqueue(now);
            return TimeSpan.Zero;
        }

        // Calculate when the entry maxRequests places before the end of the queue, earlier
        // waiters' reservations included, will fall out of the window
        var oldestRequest = _requestTimestamps.ElementAt(_requestTimestamps.Count - maxRequests);
        // Example: that entry at t = 0, window 1 s, now t = 0.3 s gives 0.7 s. The new entry is
        // then stamped at now plus delay, so it occupies the window from when it actually runs.
        var delay = (oldestRequest + _options.WindowSize) - now;

        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        // Reserve a slot for this request
        _requestTimestamps.Enqueue(now + delay);

        return delay;
    }

    /// <summary>
    /// Disposes only the lock; the timestamp queue needs no release.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _lock.Dispose();
            _disposed = true;
        }
    }
}

/// <summary>
/// Exception thrown when rate limit is exceeded and request is rejected.
/// </summary>
public class RateLimitExceededException : Exception
{
    /// <summary>
    /// Creates a new RateLimitExceededException.
    /// </summary>
    public RateLimitExceededException(string message) : base(message)
    {
    }

    /// <summary>
    /// Creates a new RateLimitExceededException with inner exception.
    /// </summary>
    public RateLimitExceededException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
