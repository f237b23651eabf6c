/*
 * Base description of one search field. Type, class, options and members live in protected fields
 * that subclass constructors fill, while the public getters only read them.
 */
using System.Collections.Generic;

namespace Vms.Client
{
	public class SearchCriterion
	{
		protected SearchCriterionType _type;

		protected string _class;

		protected IEnumerable<string> _options;

		protected IEnumerable<SearchCriterion> _members;

		public string Name
		{
			get;
			set;
		}

		public SearchCriterionType Type => _type;

		public string Class => _class;

		public IEnumerable<string> Options => _options;

		public virtual IEnumerable<SearchCriterion> Members => _members;

		/// <summary>
		/// Returns Name, so the result is null until a name is assigned.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}

		internal SearchCriterion(SearchCriterionType type)
		{
			_type = type;
		}
	}
}
