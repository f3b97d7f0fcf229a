/*
 * Holds node serials loaded from the database and hands out one cached RFNode per serial, created
 * on first request under a lock. Refresh reloads the serials, drops the cache and raises the
 * change flag, which IsChanged reports once and then clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    public class NodeList : System.Collections.IEnumerable
    {
		private List<UInt32> Numbers = Database.GetAllNodes();
		private Dictionary<UInt32, RFNode> rfnodes = new Dictionary<uint, RFNode>();
		public System.Collections.IEnumerator GetEnumerator()
		{
			foreach (var n in Numbers)
			{
				yield return Get(n);
			}
		}
		public bool isInTheList(UInt32 nodeSerial)
		{
			return Numbers.Contains(nodeSerial);
		}

		object rfnodesLocker = new object();
		public RFNode Get(UInt32 nodeSerial)
		{
			RFNode n = null;
			lock (rfnodesLocker)
			{
				if (rfnodes.ContainsKey(nodeSerial))
				{
					n = rfnodes[nodeSerial];
				}
				else
				{
					n = new RFNode(nodeSerial);
					rfnodes[nodeSerial] = n;
				}
			}
			return n;
		}

		/// <summary>
		/// Starting the enumeration calls Get, so a non-empty list creates its first node as a side
		/// effect.
		/// </summary>
		public bool IsEmpty()
		{
			return  !GetEnumerator().MoveNext();
		}


		public bool _IsChanged = true;
		public bool IsChanged()
		{
			bool result = _IsChanged;
			_IsChanged = false;
			return result;
		}

		public void Refresh()
		{
			Numbers = Database.GetAllNodes();
			rfnodes = new Dictionary<uint, RFNode>();
			_IsChanged = true;
		}
	}
}
