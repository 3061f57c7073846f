/*
 * Plain data holder for one forecast's date, temperature and summary text.
 */
using System;

namespace API
{
    public class WeatherForecast
    {
        public DateTime Date { get; set; }

        public int TemperatureC { get; set; }

        public string Summary { get; set; }
    }
}
