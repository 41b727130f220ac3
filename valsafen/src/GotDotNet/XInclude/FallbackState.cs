namespace GotDotNet.XInclude
{
	// Reader state used for exposing xml:base attributes on inserted nodes
	internal enum XIncludingReaderState
	{
		Default,
		ExposingXmlBaseAttr,
		ExposingXmlBaseAttrValue
	}

	// Maintains the current state when the including reader is falling back
	internal struct FallbackState
	{
		/// <summary>
		/// This is a struct, so changing a copy of it leaves the original fallback state unchanged.
		/// </summary>
		public bool Fallbacking;
		public int FallbackDepth;
		public bool FallbackProcessed;
	}

} // namespace GotDotNet.XInclude
