/*
 * Preset object-type search criterion with a fixed class identifier and exactly two members, an
 * image field and an unsigned-integer accuracy field.
 */
using System.Collections.Generic;

namespace Vms.Client
{
	public class ImageSearchCriterion : SearchCriterion
	{
		public ImageSearchCriterion()
			: base(SearchCriterionType.Object)
		{
			_class = "{b88ff875-0f5f-4c7d-9a08-096a60215db9}";
			_members = new List<SearchCriterion>
			{
				new SearchCriterion(SearchCriterionType.Image)
				{
					Name = "image"
				},
				new SearchCriterion(SearchCriterionType.UnsignedInteger)
				{
					Name = "accuracy"
				}
			};
		}
	}
}
