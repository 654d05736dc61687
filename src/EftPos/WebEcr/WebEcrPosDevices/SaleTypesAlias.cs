// The Web ECR devices qualify SaleRequest/SaleResponse with the namespace of an older version;
// their overrides show these are exactly IxviRo.EftPos.SaleRequest/SaleResponse.
global using SelvatroCommands = IxviRo.EftPos;

namespace Devices.Notifications.IoC.SelvatroCommands { }
