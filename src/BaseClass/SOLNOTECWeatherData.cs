/*
 * Holds one weather station's readings as plain settable properties with no validation, locking or
 * change notification, so any value is stored exactly as given. SOLNOTECWeatherDevice builds on
 * SOLNOTECSensorDevice, from which its ToString reads ID, Name, temperature and humidity, and adds
 * wind, rain, UV and solar, lightning, battery, forecast, alerts, per-station sensors and
 * elevation. Each group has a has… flag that ToString checks to choose between printing the values
 * and printing a dash. The readings beside a flag are never cleared when it changes, so the flag
 * alone tells whether they count. SOLNOTECWeatherForecast holds one day of forecast and
 * SOLNOTECWeatherSensor one station on the network, each with its own one-line ToString.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    //----------------------------------------------------------------------
    // Weather device model.
    //----------------------------------------------------------------------

    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        //------------------------------------------------------------------
        // Wind
        //------------------------------------------------------------------
        private bool _hasWind;
        /// <summary>
        /// ToString prints the wind group only when this is true; setting it false leaves speed,
        /// gust, lull and direction holding their last values.
        /// </summary>
        public bool hasWind
        {
            get => _hasWind;
            set => _hasWind = value;
        }

        /// <summary>
        /// No range check: negative, NaN or infinite values are stored unchanged and printed with
        /// one decimal by ToString.
        /// </summary>
        private double _windSpeed;
        public double windSpeed
        {
            get => _windSpeed;
            set => _windSpeed = value;
        }

        private double _windGust;
        public double windGust
        {
            get => _windGust;
            set => _windGust = value;
        }

        /// <summary>
        /// Lull is stored but never printed by ToString, which shows only speed, gust and
        /// direction.
        /// </summary>
        private double _windLull;
        public double windLull
        {
            get => _windLull;
            set => _windLull = value;
        }

        private long _windDirection;
        public long windDirection
        {
            get => _windDirection;
            set => _windDirection = value;
        }

        //------------------------------------------------------------------
        // Rain
        //------------------------------------------------------------------
        private bool _hasRain;
        public bool hasRain
        {
            get => _hasRain;
            set => _hasRain = value;
        }

        private bool _isRaining;
        /// <summary>
        /// Not tied to rainRate; nothing here keeps the two consistent, so a station can report
        /// raining with a zero rate.
        /// </summary>
        public bool isRaining
        {
            get => _isRaining;
            set => _isRaining = value;
        }

        private double _rainRate;
        public double rainRate
        {
            get => _rainRate;
            set => _rainRate = value;
        }

        private double _rainToday;
        /// <summary>
        /// Printed by ToString with default double formatting after isRaining, so true and 1.2 give
        /// "rain=True 1.2".
        /// </summary>
        public double rainToday
        {
            get => _rainToday;
            set => _rainToday = value;
        }

        //------------------------------------------------------------------
        // UV / solar
        //------------------------------------------------------------------
        private bool _hasUV;
        public bool hasUV
        {
            get => _hasUV;
            set => _hasUV = value;
        }

        private double _uv;
        public double uv
        {
            get => _uv;
            set => _uv = value;
        }

        private bool _hasSolarRadiation;
        public bool hasSolarRadiation
        {
            get => _hasSolarRadiation;
            set => _hasSolarRadiation = value;
        }

        /// <summary>
        /// Whole number, unlike uv, which is a double; neither UV nor solar values appear in
        /// ToString.
        /// </summary>
        private long _solarRadiation;
        public long solarRadiation
        {
            get => _solarRadiation;
            set => _solarRadiation = value;
        }

        //------------------------------------------------------------------
        // Lightning
        //------------------------------------------------------------------
        private bool _hasLightning;
        public bool hasLightning
        {
            get => _hasLightning;
            set => _hasLightning = value;
        }

        private long _lightningDistance;
        /// <summary>
        /// ToString prints the count and this distance as count@distance, so 3 strikes at 12 give
        /// "⚡3@12"; with hasLightning false it prints "⚡–".
        /// </summary>
        public long lightningDistance
        {
            get => _lightningDistance;
            set => _lightningDistance = value;
        }

        private long _lightningCount;
        public long lightningCount
        {
            get => _lightningCount;
            set => _lightningCount = value;
        }

        /// <summary>
        /// DateTime.MinValue means no strike time has been set; the setter accepts any value.
        /// </summary>
        private DateTime _lightningTime = DateTime.MinValue;
        public DateTime lightningTime
        {
            get => _lightningTime;
            set => _lightningTime = value;
        }

        //------------------------------------------------------------------
        // Station health
        //------------------------------------------------------------------
        private bool _hasBattery;
        public bool hasBattery
        {
            get => _hasBattery;
            set => _hasBattery = value;
        }

        private double _batteryVolts;
        /// <summary>
        /// Stored only; not shown in ToString even when hasBattery is true.
        /// </summary>
        public double batteryVolts
        {
            get => _batteryVolts;
            set => _batteryVolts = value;
        }

        //------------------------------------------------------------------
        // Forecast & conditions
        //------------------------------------------------------------------
        private bool _hasForecast;
        public bool hasForecast
        {
            get => _hasForecast;
            set => _hasForecast = value;
        }

        /// <summary>
        /// Starts empty rather than null, but the setter accepts null.
        /// </summary>
        private string _conditions = string.Empty;
        public string conditions
        {
            get => _conditions;
            set => _conditions = value;
        }

        /// <summary>
        /// Starts as an empty list. It must stay non-null because ToString always reads
        /// forecast.Count, whatever hasForecast says.
        /// </summary>
        private List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();
        public List<SOLNOTECWeatherForecast> forecast
        {
            get => _forecast;
            set => _forecast = value;
        }

        //------------------------------------------------------------------
        // Bookkeeping and alerts
        //------------------------------------------------------------------
        private DateTime _updated = DateTime.MinValue;
        public DateTime updated
        {
            get => _updated;
            set => _updated = value;
        }

        private bool _hasAlerts;
        public bool hasAlerts
        {
            get => _hasAlerts;
            set => _hasAlerts = value;
        }

        /// <summary>
        /// Starts as an empty list; hasAlerts is a separate flag and is not kept in step with the
        /// list's count.
        /// </summary>
        private List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();
        public List<SOLNOTECWeatherAlert> alerts
        {
            get => _alerts;
            set => _alerts = value;
        }

        //------------------------------------------------------------------
        // Individual stations
        //------------------------------------------------------------------
        private bool _hasSensors;
        public bool hasSensors
        {
            get => _hasSensors;
            set => _hasSensors = value;
        }

        /// <summary>
        /// Starts as an empty list of SOLNOTECWeatherSensor; hasSensors is set independently of the
        /// list's contents.
        /// </summary>
        private List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();
        public List<SOLNOTECWeatherSensor> sensors
        {
            get => _sensors;
            set => _sensors = value;
        }

        //------------------------------------------------------------------
        // Station pressure vs sea-level
        //------------------------------------------------------------------
        private bool _isStationPressure;
        /// <summary>
        /// Only a flag here; nothing in this class converts or uses a pressure value.
        /// </summary>
        public bool isStationPressure
        {
            get => _isStationPressure;
            set => _isStationPressure = value;
        }

        //------------------------------------------------------------------
        // Console height above sea level
        //------------------------------------------------------------------
        private bool _hasElevation;
        public bool hasElevation
        {
            get => _hasElevation;
            set => _hasElevation = value;
        }

        private double _elevation;
        /// <summary>
        /// Meaningful only when hasElevation is true; zero is also a valid stored height.
        /// </summary>
        public double elevation
        {
            get => _elevation;
            set => _elevation = value;
        }

        //------------------------------------------------------------------
        public override string ToString()
        {
            // ID and Name come from the base class. For example, a device "7" named Roof with
            // temperature 21.5, humidity 40, wind 3.2/5/270, raining with 1.2 today, 3 strikes at
            // 12 and two forecast days gives "WX[7 Roof T=21.5 H=40.0 W=3.2/5.0@270 rain=True 1.2
            // ⚡3@12 fc=2]".
            return "WX[" + ID + " " + Name
                + " T=" + (hasTemperature ? string.Format("{0:0.0}", temperature) : "–")
                + " H=" + (hasHumidity ? string.Format("{0:0.0}", humidity) : "–")
                + " W=" + (hasWind ? string.Format("{0:0.0}/{1:0.0}@{2}", windSpeed, windGust, windDirection) : "–")
                + " rain=" + (hasRain ? string.Format("{0} {1}", isRaining, rainToday) : "–")
                + " ⚡" + string.Format("{0} fc={1}]",
                    hasLightning ? string.Format("{0}@{1}", lightningCount, lightningDistance) : "–",
                    forecast.Count);
        }
    }

    //----------------------------------------------------------------------
    // One day of forecast
    //----------------------------------------------------------------------
    public class SOLNOTECWeatherForecast
    {
        /// <summary>
        /// DateTime.MinValue until set, which ToString prints as 0001-01-01.
        /// </summary>
        private DateTime _date = DateTime.MinValue;
        public DateTime date
        {
            get => _date;
            set => _date = value;
        }

        private string _conditions = string.Empty;
        public string conditions
        {
            get => _conditions;
            set => _conditions = value;
        }

        private string _icon = string.Empty;
        public string icon
        {
            get => _icon;
            set => _icon = value;
        }

        private double _high;
        public double high
        {
            get => _high;
            set => _high = value;
        }

        private double _low;
        public double low
        {
            get => _low;
            set => _low = value;
        }

        private long _precipChance;
        /// <summary>
        /// Printed followed by a percent sign, so 40 shows as "POP 40%"; no 0–100 range is
        /// enforced.
        /// </summary>
        public long precipChance
        {
            get => _precipChance;
            set => _precipChance = value;
        }

        public override string ToString()
        {
            // The high and low use default number formatting, so a high of 25 and a low of 14.5
            // print as "25/14.5".
            return string.Format(
                "DayCast[{0:yyyy-MM-dd} {1}  {2}/{3}  POP {4}%]",
                date, conditions, high, low, precipChance);
        }
    }

    //----------------------------------------------------------------------
    // One station on the network
    //----------------------------------------------------------------------
    public class SOLNOTECWeatherSensor
    {
        private string _id = string.Empty;
        public string id
        {
            get => _id;
            set => _id = value;
        }

        private string _name = string.Empty;
        public string name
        {
            get => _name;
            set => _name = value;
        }

        private SOLNOTECWeatherSensorKind _kind;
        public SOLNOTECWeatherSensorKind kind
        {
            get => _kind;
            set => _kind = value;
        }

        /// <summary>
        /// When false, ToString appends " stopped" after the kind; when true it adds nothing.
        /// </summary>
        private bool _isPresent;
        public bool isPresent
        {
            get => _isPresent;
            set => _isPresent = value;
        }

        private double _temperature;
        public double temperature
        {
            get => _temperature;
            set => _temperature = value;
        }

        /// <summary>
        /// Starts at -1 instead of 0, unlike temperature and value. ToString prints it unchanged,
        /// so an unset sensor shows "H=-1".
        /// </summary>
        private long _humidity = -1L;
        public long humidity
        {
            get => _humidity;
            set => _humidity = value;
        }

        private double _value;
        public double value
        {
            get => _value;
            set => _value = value;
        }

        private bool _isWet;
        public bool isWet
        {
            get => _isWet;
            set => _isWet = value;
        }

        public override string ToString()
        {
            // Prints every field whether or not it applies to the sensor's kind, for example
            // "Sensor[a1 Porch {kind} T=0 H=-1 v=0 wet=False]" with the kind's enum name in place
            // of {kind}.
            return string.Format("Sensor[{0} {1} {2}{3} T={4} H={5} v={6} wet={7}]",
                id, name, kind, isPresent ? string.Empty : " stopped",
                temperature, humidity, value, isWet);
        }
    }
}
