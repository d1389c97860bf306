#pragma warning disable
global using static LORVINOR.VsxProtocolDriver.Types.Constants;
global using System;
global using System.Buffers;
global using System.Runtime.InteropServices;
global using System.Threading;
global using System.Threading.Tasks;
global using System.Collections.Concurrent;
global using LORVINOR.VsxProtocolDriver.Types;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Net;
global using System.Net.Sockets;
global using System.Linq;
global using System.Text;
global using LORVINOR.VsxProtocolDriver.Communication.Vsx;
#pragma warning restore
