using System;

public sealed class Throttle {
	/// <summary>
	/// Rate and burst limit are stored per quarter second, and tokens are refilled in 250 ms units.
	/// </summary>
	private double _bytesPerQuarterSecond;
	private double _maximumBytes;
	private double _availableBytes;
	private DateTime _timeMarker;

	/// <summary>
	///  Construct a speed throttle enforcer.
	/// </summary>
	/// <param name="bytesPerSecond">Maximum number of bytes per second that will be allowed to flow through this enforcer.</param>
	public Throttle(long bytesPerSecond)
		: this(bytesPerSecond, bytesPerSecond) {
	}

	/// <summary>
	///  Construct a speed throttle enforcer with a burst time buffer.
	/// </summary>
	/// <param name="bytesPerSecond">Maximum number of bytes per second that will be allowed to flow through this enforcer.</param>
	/// <param name="maxBytesPerSecond">Bursts to a maximum number of bytes per second.</param>
	public Throttle(long bytesPerSecond, long maxBytesPerSecond)
		: this((double)bytesPerSecond, (double)maxBytesPerSecond) {
	}

	/// <summary>
	///  Construct a speed throttle enforcer.
	/// </summary>
	/// <param name="bytesPerSecond">Maximum number of bytes per second that will be allowed to flow through this enforcer.</param>
	public Throttle(double bytesPerSecond)
		: this(bytesPerSecond, bytesPerSecond) {
	}

	/// <summary>
	///  Construct a speed throttle enforcer with a burst time buffer.
	/// </summary>
	/// <param name="bytesPerSecond">Maximum number of bytes per second that will be allowed to flow through this enforcer.</param>
	/// <param name="maxBytesPerSecond">Bursts to a maximum number of bytes per second.</param>
	public Throttle(double bytesPerSecond, double maxBytesPerSecond) {
		SetRate(bytesPerSecond);
		SetCapacity(maxBytesPerSecond);
		_timeMarker = DateTime.Now;
	}

	/// <summary>
	///  Maximum number of bytes per second that will be allowed to flow through this enforcer.
	/// </summary>
	public double GetRate() {
		// Converts back to per-second units: 250 stored means 1000 bytes per second.
		return this._bytesPerQuarterSecond * 4;
	}

	/// <summary>
	///  Maximum number of bytes per second that will be allowed to flow through this enforcer.
	/// </summary>
	public void SetRate(double value) {
		this._bytesPerQuarterSecond = value / 4;
	}

	/// <summary>
	///  Burst period rate per second.
	/// </summary>
	/// <returns>The burst rate in bytes per second.</returns>
	public double GetCapacity() {
		return this._maximumBytes * 4;
	}

	/// <summary>
	///  Bursts to a maximum number of bytes per second.
	/// </summary>
	/// <param name="value">The burst rate in bytes per second.</param>
	public void SetCapacity(double value) {
		// Burst capacity is kept in the same quarter-second units as the rate, so 8000 bytes per
		// second is stored as 2000.
		this._maximumBytes = value / 4;
	}

	/// <summary>
	///  Consumes the desired bytes/count instantly.
	/// </summary>
	/// <param name="bytes">Number of bytes to consume.  Does not wait for the bytes to become available.</param>
	public void Consume(long bytes) {
		this.ConsumeTokens(bytes);
	}

	/// <summary>
	///  Consumes the desired bytes/count instantly.
	/// </summary>
	/// <param name="length">Number of bytes to consume.  Does not wait for the bytes to become available.</param>
	public void ConsumeTokens(double length) {
		// Refills first, so the subtraction applies to the up-to-date balance.
		this.CheckAvailability();
		this._availableBytes -= length;
		// Overdrawing is forgiven: the balance is clamped at zero and no debt is carried forward.
		if (this._availableBytes < 0)
			this._availableBytes = 0;
	}

	/// <summary>
	///  Determines if the desired number of bytes are available.
	/// </summary>
	/// <param name="bytes">Number of bytes to determine if are available/consumable.</param>
	/// <returns>True if the number of bytes requested are available.  Otherwise False.</returns>
	public bool HasTokens(long bytes) {
		return this.HasTokens((double)bytes);
	}

	/// <summary>
	///  Determines if the desired number of bytes are available.
	/// </summary>
	/// <param name="length">Number of bytes to determine if are available/consumable.</param>
	/// <returns>True if the number of bytes requested are available.  Otherwise False.</returns>
	public bool HasTokens(double length) {
		this.CheckAvailability();
		return this._availableBytes >= length;
	}

	/// <summary>
	///  Consumes the requested number of bytes by waiting until more are available.
	/// </summary>
	/// <param name="length">Number of bytes to consume/wait for before performing the inteded read or write.</param>
	public void WaitForTokens(long length) {
		double remainder = length;

		try {
			// A zero rate skips waiting entirely, and the remaining bytes are consumed at once.
			while (remainder > 0 && !(this.HasTokens(remainder)) && this._bytesPerQuarterSecond > 0) {
				// Time to refill the shortfall: needing 500 more bytes at 250 per quarter second
				// gives 2 × 250 = 500 ms.
				int sleepTime = (int)(((remainder - this._availableBytes) / this._bytesPerQuarterSecond) * 250);
				if (sleepTime <= 0)
					sleepTime = 1;

				System.Threading.Thread.Sleep(sleepTime);

				double chunk = remainder > this._availableBytes ? this._availableBytes : remainder;
				// Counts the whole current balance against the remainder, even when the balance
				// exceeds it.
				remainder -= this._availableBytes;
				this._availableBytes -= chunk;
			}
		} catch (System.DivideByZeroException) {
			// continue on through
		}

		// Whatever is left is consumed at once, clamped at zero.
		if (remainder > 0)
			this.ConsumeTokens(remainder);
	}

	/// <summary>
	///  Calculates the number of bytes available for this enforcer.
	/// </summary>
	private void CheckAvailability() {
		// check how much time has passed since we last confirmed data
		DateTime now = DateTime.Now;
		TimeSpan elapsedTime = now.Subtract(this._timeMarker);
		// A clock set back, as when daylight saving time ends, counts as no time passed.
		if (elapsedTime < TimeSpan.Zero)
			elapsedTime = TimeSpan.Zero;

		// Refill is proportional to elapsed time: 125 ms at 400 bytes per quarter second adds 200
		// bytes.
		double finalTotal = (elapsedTime.TotalMilliseconds / 250) * this._bytesPerQuarterSecond;

		this._availableBytes += finalTotal;
		// Caps the balance so that idle time cannot build up more than one burst's worth.
		if (this._availableBytes > this._maximumBytes)
			this._availableBytes = this._maximumBytes;

		// The marker moves forward on every check, so each elapsed interval is counted only once.
		this._timeMarker = now;
	}
}
