/*
 * Groups three public integers, rStart, rEnd and tSize, which the constructor sets together and
 * which otherwise default to zero.
 */
namespace NorroRel.TRAMP.MSRP
{
    class MSRPReportState
    {

        public int rStart = 0;
        public int rEnd = 0;
        public int tSize = 0;

        public MSRPReportState(int rStart, int rEnd, int tSize)
        {
            this.rStart = rStart;
            this.rEnd = rEnd;
            this.tSize = tSize;
        }

    }
}
