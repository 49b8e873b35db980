using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
}
