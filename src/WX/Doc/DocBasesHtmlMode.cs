namespace WX.Doc
{
	/// <summary>
	/// How DocBases.WriteHtml writes references to code: as plain text, as "help:" links to Doxygen
	/// pages, or as links made by the LinkTo... delegates.
	/// </summary>
	public enum DocBasesHtmlMode
	{
		MonochromeText,
		HelpProtocolWithDoxygenReferences,
		UseDelegateToProduceALink
	}
}
