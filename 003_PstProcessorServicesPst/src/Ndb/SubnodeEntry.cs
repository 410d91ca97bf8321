/*
 * Maps a subnode ID to its data block and nested subnode block.
 */
namespace PstProcessor.Services.Pst.Ndb {
    internal struct SubnodeEntry {
        public uint Nid;
        public ulong BidData;
        public ulong BidSub;
    }
}
