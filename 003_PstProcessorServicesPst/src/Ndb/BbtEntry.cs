/*
 * Pairs a block reference with the byte size of that block's data.
 */
namespace PstProcessor.Services.Pst.Ndb {
    internal struct BbtEntry {
        public Bref Bref;
        public ushort DataSize;
    } 
}
