/*
 * Routes EDM facade calls either to a local facade or to one of up to 255 remote connections, and
 * stores that choice in the top byte of every 64-bit ID. An ID whose top byte is zero belongs to
 * the local store. Any other top byte is an index into parallel slot arrays, each holding a
 * connection and an object/ID registry for it. The helpers here strip that byte before a value
 * goes to a remote server and put it back on IDs that come back, so later calls carrying those IDs
 * return to the same server.
 */
using System;
using System.Collections.Generic;

namespace Melvedex.Express.runtime.impl.localedm {

	public partial class EdmWrapper : EdmFacade {

		/// <summary>
		/// When true, local calls in the other parts first set the model's open mode, and local
		/// writes are wrapped in a write transaction that is committed right after.
		/// </summary>
		protected bool OM;

		protected EdmFacade local;

		/// <summary>
		/// Indexed by connection slot, which is the ID's top byte; each entry maps a type key to a
		/// pair of maps, object to ID and ID to object. addConn treats a null slot as free, and
		/// slot 0 is not filled because local IDs go to the local facade.
		/// </summary>
		private IDictionary<object, System.Tuple<IDictionary<object, long>, IDictionary<long, object>>>[] _objsids = new IDictionary<object, System.Tuple<IDictionary<object, long>, IDictionary<long, object>>>[256];

		private IDictionary<string, int> _url2idx = new Dictionary<string, int>();

		/// <summary>
		/// Connection for each slot, filled by addConn together with the matching _objsids entry.
		/// </summary>
		private EdmConnectAPI[] _conn = new EdmConnectAPI[256];

		public EdmWrapper(EdmFacade local, bool OpenModels = false)
		{
			this.local = local;
			OM = OpenModels;
		}

        #region mkwrapAPI

		public bool hasObjsIds(object type, long ID = 0)
		{
            // Slot 0 defers to the local facade; any other slot answers from its own registry, so
            // that slot must have been filled by addConn.
            if (ID2Idx(ID) != 0)
            {
                return _objsids[ID2Idx(ID)].ContainsKey(type);
            }
            else
            {
				return local.hasObjsIds(type, ID);
            }
        }

		public void setObjsIds(object type, IList<object> objs, IList<long> ids, long ID = 0)
        {
			if (ID2Idx(ID) == 0)
            {
				local.setObjsIds(type, objs, ids, ID);
			}
            else
            {
				Tuple<IDictionary<object, long>, IDictionary<long, object>> objid;

				// Reuses the pair already held for this type, so each call replaces the earlier
				// registrations instead of adding to them.
				if(!_objsids[ID2Idx(ID)].TryGetValue(type, out objid)) 
                {
					_objsids[ID2Idx(ID)].Add(type, objid = new Tuple<IDictionary<object, long>, IDictionary<long, object>>(
						new Dictionary<object, long>(),
						new Dictionary<long, object>()
													));
				}
				objid.Item1.Clear();
                objid.Item2.Clear();
                // objs and ids are paired by position; a repeated object or ID makes
                // Dictionary.Add throw ArgumentException.
                for (int idx=0; idx< objs.Count; idx++)
                {
                    long id = ids[idx];
                    object obj = objs[idx];
                    objid.Item2.Add(id, obj);
                    objid.Item1.Add(obj, id);
                }
            }
		}

        public long getIdByObj(object type, object obj, long ID = 0) { 
		    if (ID2Idx(ID) == 0)
            { 
				return local.getIdByObj(type, obj, ID);
			}
			else
            { 
		        // Throws KeyNotFoundException if the type or object was not registered through
		        // setObjsIds.
		        return _objsids[ID2Idx(ID)][type].Item1[obj];
            }
		}

        public object getObjById(object type, long id) {
            if (ID2Idx(id) == 0)
            { 
		    		return local.getObjById(type, id);
            }
            else
            {
		        // The key is the whole id including its top byte, so ids registered for a remote
		        // slot must carry that same byte to be found here.
		        return _objsids [ID2Idx(id)][type].Item2[id];
            }
        }

        #endregion

        #region wrapping conversion 

        /// <summary>
        /// The top byte selects the store: 0x0500000000000012 gives 5, and the mask keeps the
        /// result in 0..255 even for negative IDs.
        /// </summary>
        private int ID2Idx(long ID) { return (int)((ID >> 56) & 0xFF); }

        /// <summary>
        /// Keeps the low 56 bits, so 0x0500000000000012 becomes 0x12, the form the remote server
        /// uses.
        /// </summary>
        private long CleanID(long ID) { return ID & 0xFFFFFFFFFFFFFF; }

        /// <summary>
        /// ORs the index into the top byte, which assumes that byte is zero: MarkIDByIdx(0x12, 5)
        /// gives 0x0500000000000012.
        /// </summary>
        private long MarkIDByIdx(long ID, int idx) { return ID | (((long)idx) << 56); }

        /// <summary>
        /// Copies only the top byte of IDSRC onto ID.
        /// </summary>
        private long MarkIDByID(long ID, long IDSRC) { return ID | (IDSRC & (0xFFL << 56)); }

        private long[] CleanIDs(long[] IDs)
        {
            // Null stays null, so an absent type list passes through unchanged.
            if (IDs == null) return null;

            long[] IDsnew = new long[IDs.Length]; 
            for (int i = 0; i < IDsnew.Length; i++) {
                IDsnew[i] = CleanID(IDs[i]);
            }
            return IDsnew;
        }

        private long[] MarkIDsByIdx(long[] IDs, int idx)
        {
            if (IDs == null) return null;
	
            long[] IDsnew = new long[IDs.Length];
            for (int i = 0; i < IDsnew.Length; i++) {
                IDsnew[i] = MarkIDByIdx(IDs[i], idx);
            }
            return IDsnew;
        }

        /// <summary>
        /// Only a boxed long outside the Int32 range is treated as an ID; smaller longs such as 7
        /// and values of other types are returned as given.
        /// </summary>
        private object CleanObj(object ID) { 
	        if (ID != null && ID is long) {
                if ((long)ID > Int32.MaxValue || (long)ID < Int32.MinValue)
                {
                    return CleanID((long)ID);
                }
            }
            return ID;
        }

        private object MarkObjByIdx(object ID, int idx) { 
            if (ID != null && ID is long) { 
                if ((long)ID > Int32.MaxValue || (long)ID < Int32.MinValue)
                {
                    return MarkIDByIdx((long)ID, idx);
                }
            }
            return ID;
        }

        #endregion
    }
}
