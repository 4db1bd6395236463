/*
 * Turns a moment into an Italian label for its day in the Roman liturgical calendar. Each movable
 * date is worked out per civil year, from Easter (found by integer arithmetic) and from the
 * Sundays that open Advent and follow Epiphany. The description method then tests the day against
 * these dates in a fixed order, so earlier tests shadow later ones. A Saturday evening is first
 * moved to the Sunday; Sunday labels carry the A/B/C cycle, and Ordinary Time weekdays carry the
 * even or odd year.
 */
using System;

namespace LanmeTra
{
    internal static class LiturgicalCalendar
    {
        /// <summary>
        /// The Saturday-evening shift always runs before the lookup, so callers pass the raw clock
        /// time.
        /// </summary>
        public static string GetTodayDescription(DateTime now)
        {
            var date = GetEffectiveDate(now);
            return GetDescription(date);
        }

        /// <summary>
        /// A Saturday at or after 16:00 is labelled as the next day, so Saturday 17:30 yields
        /// Sunday's date. Any other moment keeps its own date with the time dropped.
        /// </summary>
        public static DateTime GetEffectiveDate(DateTime now)
        {
            var date = now.Date;
            if (now.DayOfWeek == DayOfWeek.Saturday && now.TimeOfDay >= new TimeSpan(16, 0, 0))
            {
                date = date.AddDays(1);
            }

            return date;
        }

        public static string GetSundayCycleForDate(DateTime date)
        {
            // Dropping the time keeps the comparison with Advent's midnight date exact.
            return SundayCycle(date.Date);
        }

        /// <summary>
        /// All anchor dates come from the day's own civil year, so an early-January day sees this
        /// year's late Advent. The first match wins. Days from 7 January to the Saturday before the
        /// Baptism (7–10 January 2026, with the Baptism on the 11th) match no test and fall through
        /// to the final Christmas-season label.
        /// </summary>
        private static string GetDescription(DateTime date)
        {
            var easter = EasterSunday(date.Year);
            var ashWednesday = easter.AddDays(-46);
            var palmSunday = easter.AddDays(-7);
            var holyThursday = easter.AddDays(-3);
            var goodFriday = easter.AddDays(-2);
            var holySaturday = easter.AddDays(-1);
            var ascension = easter.AddDays(42);
            var pentecost = easter.AddDays(49);
            var advent = FirstSundayOfAdvent(date.Year);
            var christmas = new DateTime(date.Year, 12, 25);
            var baptism = BaptismOfTheLord(date.Year);
            var day = date.Date;

            if (day >= advent && day < christmas)
            {
                // Counts whole weeks from the first Sunday. With Advent on 30 November 2025,
                // Monday 8 December is 8 days on, so 8 / 7 + 1 gives week II.
                var adventWeek = ((day - advent).Days / 7) + 1;
                return day.DayOfWeek == DayOfWeek.Sunday ? Roman(adventWeek) + " Domenica di Avvento - Anno " + SundayCycle(day) : WeekdayName(day) + " della " + Roman(adventWeek) + " settimana di Avvento";
            }
            if (day.Month == 12 && day.Day == 25) return "Natale del Signore";
            if ((day.Month == 12 && day.Day > 25) || (day.Month == 1 && day.Day < 6)) return "Tempo di Natale";
            if (day.Month == 1 && day.Day == 6) return "Epifania del Signore";
            if (day == baptism) return "Battesimo del Signore";
            if (day == ashWednesday) return "Mercoledì delle Ceneri";
            if (day > ashWednesday && day < palmSunday)
            {
                // Weeks count from the first Sunday after Ash Wednesday. C# division truncates
                // toward zero, so the Thursday to Saturday just after Ash Wednesday (−3 to −1
                // days) give 0 + 1, week I, as does that Sunday.
                var lentWeek = ((day - NextSundayOnOrAfter(ashWednesday)).Days / 7) + 1;
                return day.DayOfWeek == DayOfWeek.Sunday ? Roman(lentWeek) + " Domenica di Quaresima - Anno " + SundayCycle(day) : WeekdayName(day) + " della " + Roman(Math.Max(1, lentWeek)) + " settimana di Quaresima";
            }
            if (day == palmSunday) return "Domenica delle Palme - Anno " + SundayCycle(day);
            if (day > palmSunday && day < holyThursday) return WeekdayName(day) + " della Settimana Santa";
            if (day == holyThursday) return "Giovedì Santo";
            if (day == goodFriday) return "Venerdì Santo";
            if (day == holySaturday) return "Sabato Santo";
            if (day == easter) return "Domenica di Pasqua - Anno " + SundayCycle(day);
            // Easter + 42 is a Sunday inside the Easter span. Testing it before the range below
            // lets the feast name win.
            if (day == ascension) return "Ascensione del Signore - Anno " + SundayCycle(day);
            if (day > easter && day < pentecost)
            {
                // Easter Sunday starts week I, so Easter + 7 gives week II and is labelled as the
                // II Sunday of Easter.
                var paschaWeek = ((day - easter).Days / 7) + 1;
                return day.DayOfWeek == DayOfWeek.Sunday ? Roman(paschaWeek) + " Domenica di Pasqua - Anno " + SundayCycle(day) : WeekdayName(day) + " della " + Roman(paschaWeek) + " settimana di Pasqua";
            }
            if (day == pentecost) return "Domenica di Pentecoste - Anno " + SundayCycle(day);
            if (day >= baptism.AddDays(1) && day < ashWednesday)
            {
                // The Monday after the Baptism starts week I, and the Sunday that closes that span
                // already belongs to week II, hence + 2. With the Baptism on 11 January 2026,
                // Monday 12 is week I, while Sunday 18 and Monday 19 are week II.
                var week = ((day - baptism.AddDays(1)).Days / 7) + 1;
                if (day.DayOfWeek == DayOfWeek.Sunday) week = ((day - baptism.AddDays(1)).Days / 7) + 2;
                return OrdinaryDescription(day, week);
            }
            if (day > pentecost && day < advent)
            {
                // After Pentecost the weeks count back from week XXXIV, which ends the day before
                // Advent; a Sunday opens its week, so it gets one more than the days before it.
                var week = 34 - (advent - day).Days / 7;
                if (day.DayOfWeek == DayOfWeek.Sunday) week = 34 - (advent - day).Days / 7 + 1;
                return OrdinaryDescription(day, week);
            }

            return WeekdayName(day) + " del Tempo di Natale";
        }

        private static string OrdinaryDescription(DateTime date, int week)
        {
            // Clamping to I–XXXIV keeps the number inside the numeral table. Sundays get the A/B/C
            // cycle; weekdays get the parity of the civil year.
            week = Math.Max(1, Math.Min(34, week));
            if (date.DayOfWeek == DayOfWeek.Sunday) return Roman(week) + " Domenica del Tempo Ordinario - Anno " + SundayCycle(date);
            return WeekdayName(date) + " della " + Roman(week) + " settimana del Tempo Ordinario - Anno " + (date.Year % 2 == 0 ? "pari" : "dispari");
        }

        /// <summary>
        /// Gregorian computus in integer arithmetic, where month and day both come from one sum.
        /// For 2025: a=11, h=23, l=6 and m=0 give 143, so 143 / 31 = 4 and 143 % 31 + 1 = 20, which
        /// is 20 April 2025.
        /// </summary>
        private static DateTime EasterSunday(int year)
        {
            var a = year % 19;
            var b = year / 100;
            var c = year % 100;
            var d = b / 4;
            var e = b % 4;
            var f = (b + 8) / 25;
            var g = (b - f + 1) / 3;
            var h = (19 * a + b - d - g + 15) % 30;
            var i = c / 4;
            var k = c % 4;
            var l = (32 + 2 * e + 2 * i - h - k) % 7;
            var m = (a + 11 * h + 22 * l) / 451;
            var month = (h + l - 7 * m + 114) / 31;
            var day = ((h + l - 7 * m + 114) % 31) + 1;
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// The first Sunday of Advent falls between 27 November and 3 December, so the forward scan
        /// stops within seven days.
        /// </summary>
        private static DateTime FirstSundayOfAdvent(int year)
        {
            var date = new DateTime(year, 11, 27);
            while (date.DayOfWeek != DayOfWeek.Sunday) date = date.AddDays(1);
            return date;
        }

        /// <summary>
        /// Takes the first Sunday from 7 January on, which falls on the 7th to the 13th.
        /// </summary>
        private static DateTime BaptismOfTheLord(int year)
        {
            var date = new DateTime(year, 1, 7);
            while (date.DayOfWeek != DayOfWeek.Sunday) date = date.AddDays(1);
            return date;
        }

        private static DateTime NextSundayOnOrAfter(DateTime date)
        {
            while (date.DayOfWeek != DayOfWeek.Sunday) date = date.AddDays(1);
            return date;
        }

        private static string SundayCycle(DateTime date)
        {
            // A liturgical year that begins at Advent takes the number of the following civil
            // year, and year % 3 picks the letter: 0 gives C, 1 gives A, 2 gives B. Mid-2025 gives
            // C; from 30 November 2025 the year counts as 2026, giving A.
            var adventYear = date >= FirstSundayOfAdvent(date.Year) ? date.Year + 1 : date.Year;
            var remainder = adventYear % 3;
            return remainder == 0 ? "C" : (remainder == 1 ? "A" : "B");
        }

        private static string WeekdayName(DateTime date)
        {
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday: return "Lunedì";
                case DayOfWeek.Tuesday: return "Martedì";
                case DayOfWeek.Wednesday: return "Mercoledì";
                case DayOfWeek.Thursday: return "Giovedì";
                case DayOfWeek.Friday: return "Venerdì";
                case DayOfWeek.Saturday: return "Sabato";
                default: return "Domenica";
            }
        }

        private static string Roman(int value)
        {
            var numerals = new[] { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX", "XXI", "XXII", "XXIII", "XXIV", "XXV", "XXVI", "XXVII", "XXVIII", "XXIX", "XXX", "XXXI", "XXXII", "XXXIII", "XXXIV" };
            // Numbers outside the table, beyond XXXIV or negative, are written in Arabic digits
            // instead.
            return value >= 0 && value < numerals.Length ? numerals[value] : value.ToString();
        }
    }
}
