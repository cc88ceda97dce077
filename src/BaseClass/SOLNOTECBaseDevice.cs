/*
 * The device models the drivers build on: SOLNOTECBaseDevice names a device, SOLNOTECSensorDevice
 * adds temperature and humidity, and SOLNOTECListButtonsDevice carries the cover type of its
 * button list. Like the weather model, the properties are plain and store any value as given.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        private string _id = string.Empty;
        public string ID
        {
            get => _id;
            set => _id = value;
        }

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        private string _url = string.Empty;
        public string URL
        {
            get => _url;
            set => _url = value;
        }
    }

    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        private bool _hasTemperature;
        public bool hasTemperature
        {
            get => _hasTemperature;
            set => _hasTemperature = value;
        }

        private double _temperature;
        public double temperature
        {
            get => _temperature;
            set => _temperature = value;
        }

        private bool _hasHumidity;
        public bool hasHumidity
        {
            get => _hasHumidity;
            set => _hasHumidity = value;
        }

        private double _humidity;
        public double humidity
        {
            get => _humidity;
            set => _humidity = value;
        }
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        private string _coverType = string.Empty;
        public string coverType
        {
            get => _coverType;
            set => _coverType = value;
        }
    }

    public class SOLNOTECWeatherAlert
    {
    }

    public enum SOLNOTECWeatherSensorKind
    {
        Unknown,
        Temperature,
        Humidity,
        Rain,
        Wind,
        Leak
    }
}
