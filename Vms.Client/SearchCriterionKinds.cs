/*
 * Two search criterion kinds: a plain string criterion and a value-list criterion that holds items
 * with Id, Title and Color. The value-list kind exposes its items as three string-list member
 * criteria, and it builds them again on every read of Members.
 */
using System.Collections.Generic;
using HttpApiNetWrapper;
using Vms.Common;


namespace Vms.Client
{
    public class StringSearchCriterion : SearchCriterion
    {        
        public StringSearchCriterion() : base(SearchCriterionType.String)
        {            
        }
    }

    public class ValueListSearchCriterion : SearchCriterion
    {
        private IList<ValueListSearchCriterionItem> _values = new List<ValueListSearchCriterionItem>();
        public IList<ValueListSearchCriterionItem> Values => _values;

        public ValueListSearchCriterion() : base(SearchCriterionType.Object)
        {            
            _class = "{d94f3b85-b23d-4413-8cda-7583682c32f2}";
        }

        /// <summary>
        /// Each read builds new criteria and stores them in _members. Options are added in _values
        /// order, so the nth option of Id, Title and Color all come from the same item. An empty
        /// _values gives three criteria with no options.
        /// </summary>
        public override IEnumerable<SearchCriterion> Members
        {
            get
            {
                var id = new StringListSearchCriterion () { Name = "Id" };
                var title = new StringListSearchCriterion () { Name = "Title" };
                var color = new StringListSearchCriterion () { Name = "Color" };
                foreach ( var value in _values )
                {
                    id.AddOption ( value.Id );
                    title.AddOption ( value.Title );
                    color.AddOption ( value.Color );
                }
                return _members = new List<SearchCriterion> { id, title , color };
            }
        }
    }

    public class ValueListSearchCriterionItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Color { get; set;}    
    }
}
