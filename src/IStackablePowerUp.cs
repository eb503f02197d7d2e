namespace CalvoTix {
	/// <summary>
	/// Activation is asked for by the authority; deactivation is done by the server.
	/// </summary>
	public interface IStackablePowerUp {
		bool IsActive { get; }
		void AuthorityTryActivate();
		void ServerDeactivate();
	}
}
