namespace BDStructure
{
	//
	// Entry Point Element in EP Map
	//
	public struct EpElement
	{
		/// <summary>
		/// Fields are written only by the constructor, so a default instance holds zero PTS and
		/// zero SPN.
		/// </summary>
		private long pts; // Entry point time code in PTS units
		private uint spn; // Entry point in the file

		//
		// Constructor
		//
		public EpElement(long pts, uint spn)
		{
			this.pts = pts;
			this.spn = spn;
		}

		//
		// Read Only proterties
		//
		public long PTS { get { return this.pts; } }
		public uint SPN { get { return this.spn; } }
	}
}
