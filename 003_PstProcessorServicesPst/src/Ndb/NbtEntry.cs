/*
 * Maps a node ID to its data block, subnode block and parent node.
 */
namespace PstProcessor.Services.Pst.Ndb {
    internal struct NbtEntry {
        public uint Nid;
        public ulong BidData;
        public ulong BidSub;
        public uint NidParent;
    } 
}
