using System.Collections.Generic;

namespace AllanexMap
{
    public class GroupItem
    {
        public string Name;
        /// <summary>
        /// Always equals docs.Count as filled by BuildAllanexMap.
        /// </summary>
        public int DocCount;
        public List<string> docs;
    }
}
