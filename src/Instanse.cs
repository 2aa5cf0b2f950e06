/*
 * Plain serializable data holders: Hollydays stores a day and a month as bytes, and TariffZone
 * stores a numbered zone with two dates and a tariff kept as text. Each has a parameterless
 * constructor alongside the full one.
 */
using System;

namespace Configurator
{
    [Serializable]
    public class Hollydays
    {
        public byte Day { get; set; }
        public byte Month { get; set; }
        public Hollydays() { }
        public Hollydays(byte day,byte month)
        {
            Day = day;
            Month = month;
        }
    }
    [Serializable]
    public class TariffZone
    {
        public int Number { get; set; }
        public string ZoneName { get; set; }
        /// <summary>
        /// Dates are kept as free text, and nothing here checks their format.
        /// </summary>
        public string Date1 { get; set; }
        public string Date2 { get; set; }
        public string Tariff { get; set; }
        public TariffZone() { }
        public TariffZone(int number, string zonename, string date1, string date2, string tariff)
        {
            Number = number;
            ZoneName = zonename;
            Date1 = date1;
            Date2 = date2;
            Tariff = tariff;
        }
    }
}
