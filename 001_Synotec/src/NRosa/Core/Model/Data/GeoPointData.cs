using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A location answer: one position ("lat lon alt acc heading") optionally followed by "|" and
    /// an address, or a list of positions separated by ";" (a shape or trace). The text is the
    /// one GeoPosition/GeoAddress write and GeoUtils reads; Value, UnPack() and GetDisplayText()
    /// all give it.
    /// </summary>
    public class GeoPointData : IAnswerData
    {
        private List<GeoPosition> _positions = new List<GeoPosition>();
        private GeoAddress _address;

        public GeoPointData()
        {
        }

        public GeoPointData(GeoPosition p, GeoAddress a)
        {
            if (p != null)
            {
                _positions.Add(p);
            }
            _address = a;
        }

        /// <summary>
        /// Reads the stored text. Throws FormatException when it holds neither a position nor an
        /// address.
        /// </summary>
        public static GeoPointData FromString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                throw new FormatException("No location in empty text");
            }
            int pipe = s.IndexOf('|');
            string positionText = pipe < 0 ? s : s.Substring(0, pipe);
            var data = new GeoPointData();
            if (positionText.Contains(";"))
            {
                data._positions = GeoUtils.ToGeoPositionList(positionText) ?? new List<GeoPosition>();
            }
            else
            {
                GeoPosition p = GeoUtils.ToGeoPosition(positionText);
                if (p != null)
                {
                    data._positions.Add(p);
                }
            }
            data._address = GeoUtils.ToGeoAddress(s);
            if (data._positions.Count == 0 && data._address == null)
            {
                throw new FormatException("Not a location: '" + s + "'");
            }
            return data;
        }

        private string ToDataString()
        {
            string text = string.Join(";", _positions.Select(p => p.ToDataString()));
            if (_address != null && _positions.Count <= 1)
            {
                text += "|" + _address.ToDataString();
            }
            return text;
        }

        public object Value
        {
            get { return ToDataString(); }
            set
            {
                GeoPointData parsed = FromString(value?.ToString());
                _positions = parsed._positions;
                _address = parsed._address;
            }
        }

        public string GetDisplayText()
        {
            return ToDataString();
        }

        public object UnPack()
        {
            return ToDataString();
        }
    }
}
