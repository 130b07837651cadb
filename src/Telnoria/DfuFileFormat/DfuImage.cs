/*
 * One target of a DFU file: its target prefix and the elements that follow it.
 */
using System.Collections.Generic;

namespace Telnoria.DfuFileFormat
{
    public class DfuImage
    {
        public TargetPrefix         TargetPrefix;
        public List<ImageElement>   ImageElementsList = new List<ImageElement>();

        public DfuImage(TargetPrefix targetPrefix)
        {
            this.TargetPrefix = targetPrefix;
        }
    }
}
