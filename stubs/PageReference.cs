/*
 * Stand-in for the CMS host: a reference to a page by its whole-number id.
 */
namespace EPiServer.Core
{
	public class PageReference
	{
		public static readonly PageReference EmptyReference = new PageReference(0);

		public PageReference(int id)
		{
			ID = id;
		}

		public int ID { get; private set; }

		public static bool TryParse(string value, out PageReference result)
		{
			int id;
			bool parsed = int.TryParse(value, out id);
			result = parsed ? new PageReference(id) : EmptyReference;
			return parsed;
		}
	}
}
