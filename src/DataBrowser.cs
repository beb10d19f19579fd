/*
 * Describes one item returned by a database browse, such as a field or a constraint. It also
 * supplies an equality comparer that matches items by name and type, ignoring case, and takes
 * length into account only when the second item gives one.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using TORLATIX.Core;

namespace TORLATIX.Data
{
    public class BrowserItem
    {
        // the identifier as a GUID
        private Nullable<Guid> m_itemGuid;
        // the qualifier
        private string m_itemName;
        // the item type
        private string m_itemType;
        // the item length
        private int m_itemLength;
        // the creation timestamp
        private Nullable<DateTime> m_itemDate;
        // the creator
        private string m_itemCreator;
        // the order in the result set
        private int m_itemOrder;

        public Nullable<Guid> ItemGuid
        {
            get { return m_itemGuid; }
            set { m_itemGuid = value; }
        }

        public string ItemName
        {
            get { return m_itemName; }
            set { m_itemName = value; }
        }

        public string ItemType
        {
            get { return m_itemType; }
            set { m_itemType = value; }
        }

        public int ItemLength
        {
            get { return m_itemLength; }
            set { m_itemLength = value; }
        }

        public Nullable<DateTime> ItemDate
        {
            get { return m_itemDate; }
            set { m_itemDate = value; }
        }

        public string ItemCreator
        {
            get { return m_itemCreator; }
            set { m_itemCreator = value; }
        }

        public int ItemOrder
        {
            get { return m_itemOrder; }
            set { m_itemOrder = value; }
        }

        /// <summary>
        /// Only the GUID and the name are required; the rest default to null or 0.
        /// </summary>
        public BrowserItem(Nullable<Guid> itemGuid, string itemName, string itemType = null, int itemLength = 0, Nullable<DateTime> itemDate = default(Nullable<DateTime>), string itemCreator = null, int itemOrder = 0)
        {
            m_itemGuid = itemGuid;
            m_itemName = itemName;
            m_itemType = itemType;
            m_itemLength = itemLength;
            m_itemDate = itemDate;
            m_itemCreator = itemCreator;
            m_itemOrder = itemOrder;
        }
    }

    public class BrowserItemComparer : IEqualityComparer<BrowserItem>
    {
        public bool Equals(BrowserItem item1, BrowserItem item2)
        {
            // The same instance, or two nulls, counts as equal.
            if (object.ReferenceEquals(item1, item2))
            {
                return true;
            }
            if (item1 == null || item2 == null)
            {
                return false;
            }

            // The length takes part only when item2 has a positive length, so argument order
            // matters: (Id, INT, 4) equals (id, int, 0), but with the arguments swapped the
            // lengths 0 and 4 are compared and differ.
            if (item2.ItemLength > 0)
            {
                return (string.Equals(item1.ItemName, item2.ItemName, StringComparison.OrdinalIgnoreCase) && string.Equals(item1.ItemType, item2.ItemType, StringComparison.OrdinalIgnoreCase) && item1.ItemLength == item2.ItemLength);
            }
            else
            {
                return (string.Equals(item1.ItemName, item2.ItemName, StringComparison.OrdinalIgnoreCase) && string.Equals(item1.ItemType, item2.ItemType, StringComparison.OrdinalIgnoreCase));
            }
        }

        public int GetHashCode(BrowserItem item)
        {
            if (item == null)
            {
                // A null item hashes to 0, and the name and type hashes are combined with XOR.
                return 0;
            }
            // Like Equals, the hash ignores case. The length is left out, because Equals does not
            // always compare it.
            int hashItemName = item.ItemName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(item.ItemName);
            int hashItemType = item.ItemType == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(item.ItemType);

            return hashItemName ^ hashItemType;
        }
    }
}
