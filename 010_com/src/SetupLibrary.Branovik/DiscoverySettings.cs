namespace SetupLibrary.Branovik
{
	/// <summary>Settings of one kind of discovery that the set-up collects: on or off, and whether what was entered is valid.</summary>
	public abstract class DiscoverySettings
	{
		protected bool enabled;

		public bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				this.enabled = value;
			}
		}

		public abstract bool IsValid
		{
			get;
		}
	}
}
