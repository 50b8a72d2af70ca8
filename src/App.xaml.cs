using System.Windows;

namespace TelephonyVoiceStudio;

public partial class App : Application
{
}
