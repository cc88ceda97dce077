/*
 * Checks the exact one-line text that the weather device, a daily forecast and a sensor produce
 * from ToString, under invariant culture.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class WeatherTests
  {
    public WeatherTests()
    {
      // xUnit builds a new instance for each test, so this runs before every one and keeps
      // decimals printed with a dot.
      CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void DevicePrintsTheGroupsItsFlagsAllowAndDashesTheRest()
    {
      var device = new SOLNOTECWeatherDevice
      {
        ID = "7", Name = "Roof", hasTemperature = true, temperature = 21.5, hasHumidity = true, humidity = 40,
        hasWind = true, windSpeed = 3.2, windGust = 5, windDirection = 270, hasRain = true, isRaining = true, rainToday = 1.2,
        hasLightning = true, lightningCount = 3, lightningDistance = 12,
        forecast = new List<SOLNOTECWeatherForecast> { new SOLNOTECWeatherForecast(), new SOLNOTECWeatherForecast() }
      };
      // Humidity 40 and gust 5 print as 40.0 and 5.0, so these values keep one decimal.
      Assert.Equal("WX[7 Roof T=21.5 H=40.0 W=3.2/5.0@270 rain=True 1.2 ⚡3@12 fc=2]", device.ToString());

      device.hasTemperature = device.hasHumidity = device.hasWind = device.hasRain = device.hasLightning = false;
      // The values stay set, yet each cleared flag turns its group into a dash, while the forecast
      // count still reads 2.
      Assert.Equal("WX[7 Roof T=– H=– W=– rain=– ⚡– fc=2]", device.ToString());
    }

    [Fact]
    public void ForecastAndSensorPrintOneLine()
    {
      var day = new SOLNOTECWeatherForecast { date = new DateTime(2026, 7, 1), conditions = "Sunny", high = 25, low = 14.5, precipChance = 40 };
      Assert.Equal("DayCast[2026-07-01 Sunny  25/14.5  POP 40%]", day.ToString());

      var sensor = new SOLNOTECWeatherSensor { id = "a1", name = "Porch", kind = SOLNOTECWeatherSensorKind.Leak };
      // A fresh sensor is not present, which its text shows as "stopped".
      Assert.Equal("Sensor[a1 Porch Leak stopped T=0 H=-1 v=0 wet=False]", sensor.ToString());
      sensor.isPresent = true;
      Assert.Equal("Sensor[a1 Porch Leak T=0 H=-1 v=0 wet=False]", sensor.ToString());
    }
  }
}
