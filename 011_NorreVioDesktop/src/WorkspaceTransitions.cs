using NorreVio.Core.Application;
using System.Windows;

namespace NorreVio.Desktop;
