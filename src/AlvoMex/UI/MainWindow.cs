using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlvoMex.Core;

namespace AlvoMex.UI;

public enum PhoneState { Off, Starting, Booting, Running, Stopping }
