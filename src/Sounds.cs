/*
 * Synthesizes four short cues in memory and plays them. Each cue's samples are generated on first
 * use and wrapped in a 16-bit mono PCM WAV stream at 44.1 kHz. That stream is loaded into a
 * SoundPlayer cached by the cue's numeric value, so later plays reuse it.
 */
using System;
using System.IO;
using System.Media;

enum Cue { Shot, Russian, English, Portuguese }

static class Sounds {
	const int Rate = 44100;
	/// <summary>
	/// Indexed by (int)Cue; its four slots match the four Cue values.
	/// </summary>
	static readonly SoundPlayer[] players = new SoundPlayer[4];

	public static void Play(Cue cue) {
		// Any exception from building or playing is swallowed, so a failed cue never reaches the
		// caller.
		try {
			var player = players[(int)cue];
			if (player == null) {
				player = players[(int)cue] = new SoundPlayer(Wave(Make(cue)));
				player.Load();
			}
			player.Play();
		} catch (Exception) { }
	}

	/// <summary>
	/// Shot, and any value not listed, gets the shutter clicks.
	/// </summary>
	static short[] Make(Cue cue) {
		switch (cue) {
			case Cue.Russian:    return Notes(new[] { 440.0, 330.0 }, 0.075);
			case Cue.English:    return Notes(new[] { 1175.0 }, 0.11);
			case Cue.Portuguese: return Notes(new[] { 523.0, 659.0, 784.0 }, 0.055);
		}
		return Shutter();
	}

	/// <summary>
	/// Plays each pitch for the same length, one after another. For Russian, count = (int)(44100 ×
	/// 0.075) = 3307 samples per note, 6614 in all. Each note has a 4 ms linear attack, a 20 ms
	/// linear fade at its end, an e^(−12t) decay, and a second harmonic at a quarter of the
	/// amplitude. The peak |s| is at most 1.25, and 1.25 × 9000 = 11250 stays inside the short
	/// range.
	/// </summary>
	static short[] Notes(double[] pitches, double seconds) {
		var count = (int)(Rate * seconds);
		var samples = new short[count * pitches.Length];
		for (var n = 0; n < pitches.Length; n++)
			for (var i = 0; i < count; i++) {
				double t = (double)i / Rate;
				double env = Math.Min(1, t / 0.004) * Math.Min(1, (seconds - t) / 0.02)
					* Math.Exp(-t * 12);
				double s = Math.Sin(2 * Math.PI * pitches[n] * t)
					+ 0.25 * Math.Sin(4 * Math.PI * pitches[n] * t);
				samples[n * count + i] = (short)(s * env * 9000);
			}
		return samples;
	}

	/// <summary>
	/// Fills 0.14 s (6174 samples) with two 0.05 s (2205-sample) bursts of decaying noise, at 0 s
	/// and 0.075 s. The second burst ends at sample 3307 + 2205 = 5512, inside the buffer. The
	/// fixed seed makes the noise the same every time.
	/// </summary>
	static short[] Shutter() {           // two short camera clicks
		var rnd = new Random(7);
		var samples = new short[(int)(Rate * 0.14)];
		foreach (double start in new[] { 0.0, 0.075 })
			for (var i = 0; i < (int)(Rate * 0.05); i++) {
				double env = Math.Exp(-(double)i / Rate * 110);
				samples[(int)(Rate * start) + i] = (short)((rnd.NextDouble() * 2 - 1) * env * 11000);
			}
		return samples;
	}

	/// <summary>
	/// Writes the 44-byte RIFF/WAVE header, then the samples little-endian. The header holds a RIFF
	/// size of 36 + data bytes and a 16-byte fmt chunk: PCM (1), one channel, 44100 Hz, 88200 bytes
	/// per second, 2-byte blocks, 16 bits.
	/// </summary>
	static Stream Wave(short[] samples) {
		var memory = new MemoryStream();
		var w = new BinaryWriter(memory);
		int data = samples.Length * 2;
		w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data);
		w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
		w.Write((short)1); w.Write((short)1); w.Write(Rate);
		w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
		w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(data);
		foreach (var s in samples) w.Write(s);
		w.Flush();
		// Rewound so the player starts reading at the header.
		memory.Position = 0;
		return memory;
	}
}
