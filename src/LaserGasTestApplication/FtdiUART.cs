/*
 * Declares an empty class FtdiUart with no members.
 */
using System.IO.Ports;

namespace LaserGasTestApplication
{
    class FtdiUart
    {
    }
}
