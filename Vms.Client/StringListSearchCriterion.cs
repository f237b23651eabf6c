/*
 * String-list criterion whose options start as an empty List, which AddOption appends to through
 * an IList cast.
 */
namespace Vms.Client
{
	internal class StringListSearchCriterion : SearchCriterion
	{
		public void AddOption(string option)
		{
			((System.Collections.Generic.IList<string>)_options).Add(option);
		}

		public StringListSearchCriterion()
			: base(SearchCriterionType.StringList)
		{
			_options = new System.Collections.Generic.List<string>();
		}
	}
}
