/*
 * Shares one MVC JSON output formatter built from the UI request serializer options.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestJsonOutputFormatter
{
    public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
}
