/*
 * Shared enums for sound kinds and hand positions, plus an area-multiplier interface.
 */
namespace CalvoTix {
	public enum FighterSoundKind {
		Attack = 0,
		Voice = 1,
		Aura = 2,
	}

	public enum HandPosition {
		BothHands = 0,
		Right = 1,
	}

	public interface IAreaBoost {
		float AreaMultiplier { get; }
	}
}
