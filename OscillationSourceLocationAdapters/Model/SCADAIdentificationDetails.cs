using System;
using System.Text;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Class for saving all details for identification based on voltage angle characteristics.
    /// </summary>
    public partial class SCADAIdentificationDetails
    {
    }
}
