/*
 * Manages remote connections as numbered slots that match the top-byte ID marking. addConn takes
 * the first free slot from 1 upward, opens a connection from the URL and returns a bare marker ID
 * for that slot. removeConn closes the connection and frees the slot, and getConn maps a marked ID
 * back to its URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvedex.Express.runtime.impl.localedm
{
    public partial class EdmWrapper
    {
        #region WebService API methods

        public string getConn(long id) { 
            int i = ID2Idx(id);
            if (i == 0) { return null; }
            // Searches the URL map for this slot; a local ID or a freed slot yields null.
            if (_url2idx.Any(item => item.Value == i))
            {
                return _url2idx.First(item => item.Value == i).Key;
            }
            else
            {
                return null;
            }
        }

        public void removeConn(string url)
        {
            // Nulling the registry is what marks the slot free for addConn; an unknown url throws
            // KeyNotFoundException.
            _objsids[_url2idx[url]] = null;

            _conn[_url2idx[url]].Close();

            _conn[_url2idx[url]] = null;

            _url2idx.Remove(url);
        }

        public long addConn(string url)
        {
            // A URL that is already connected reuses its slot, so adding it twice returns the same
            // marker.
            if (_url2idx.ContainsKey(url)) { return MarkIDByIdx(0, _url2idx[url]); }

            for (int i = 1; i < _objsids.Length; i++) {
                if (_objsids[i] == null) {
                    // The URL must be host:port followed by three parts separated by '/', which go
                    // to getEdmConnectAPIImpl in order; fewer parts throw IndexOutOfRangeException
                    // and a non-numeric port throws FormatException.
                    string[] URL = url.Split('/');
                    string[] servernameAndPort = URL[0].Split(':');
                    _conn[i] = EdmConnectAPI.getEdmConnectAPIImpl(servernameAndPort[0], int.Parse(servernameAndPort[1]), URL[1], URL[2], URL[3]);
                    _url2idx.Add(url, i);
                    _objsids[i] = new Dictionary<object, System.Tuple<IDictionary<object, long>, IDictionary<long, object>>>();
                    // The marker has the slot in the top byte and zeros below, for example
                    // 0x0100000000000000 for slot 1; passing it as ID to GetModel or GetSchema
                    // routes those calls to this server.
                    return MarkIDByIdx(0, i);
                }
            }
            // Reached when all slots from 1 to 255 are taken.
            throw new Exception("out of connections");
        }

        #endregion

    }
}
