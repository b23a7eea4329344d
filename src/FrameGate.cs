/*
 * Lets callers act once per frame number, skipping repeats.
 */
namespace RE4Ganados;

public sealed class FrameGate {
	int lastFrame = -1;
	public bool Enter(int frame) {
		if (lastFrame==frame) return false;
		lastFrame = frame;
		return true;
	}
}
