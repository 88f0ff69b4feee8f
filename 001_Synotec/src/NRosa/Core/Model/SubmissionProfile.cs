/*
 * Holds the settings of one submission (an XPath reference, method, action, media type and a map
 * of extra attributes) and writes them to and reads them from a binary stream. ReadExternal must
 * read the fields in the same order WriteExternal writes them: reference, method, action, media
 * type, then attribute map. The empty constructor leaves every field null so that ReadExternal can
 * fill them.
 */
using System;
using System.Collections.Generic;
using NRosa.Core.Util.Externalizable;
using System.IO;
using NRosa.Model.Xform;

namespace NRosa.Core.Model
{
    public class SubmissionProfile
    {
        /// <summary>
        /// These fields are internal, so other code in the assembly can read or change them without
        /// going through the getters.
        /// </summary>
        internal XPathReference refvar;
        internal String method, action, mediaType;
        internal Dictionary<String, String> attributeMap;

        public SubmissionProfile() { } //for serialization

        public SubmissionProfile(XPathReference refvar, String method, String action, String mediatype, Dictionary<String, String> attributeMap)
        {
            this.method = method;
            this.refvar = refvar;
            this.action = action;
            this.mediaType = mediatype;
            this.attributeMap = attributeMap;
        }
        
        public virtual XPathReference GetRef()
        {
            return refvar;
        }

        public virtual String GetMethod()
        {
            return method;
        }

        public virtual String GetAction()
        {
            return action;
        }

        public virtual String GetMediaType()
        {
            return mediaType;
        }

        public virtual String GetAttribute(String name)
        {
            // A missing name gives null. attributeMap must be set first, by the full constructor
            // or by ReadExternal, because ContainsKey on a null map throws.
            return attributeMap.ContainsKey(name) ? attributeMap[name] : null;
        }

        public virtual void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            refvar = (XPathReference)ExtUtil.Read(dataIn, new ExtWrapTagged(typeof(XPathReference)));
            method = ExtUtil.ReadString(dataIn);
            action = ExtUtil.ReadString(dataIn);
            // A null media type is written as an empty string and read back as null. An empty
            // media type therefore also comes back as null.
            mediaType = ExtUtil.NullIfEmpty(ExtUtil.ReadString(dataIn));
            attributeMap = (Dictionary<String, String>)ExtUtil.Read(dataIn, new ExtWrapMap(typeof(String), typeof(String)));
        }

        public virtual void WriteExternal(BinaryWriter dataOut)
        {
            ExtUtil.Write(dataOut, new ExtWrapTagged(refvar));
            ExtUtil.WriteString(dataOut, method);
            ExtUtil.WriteString(dataOut, action);
            ExtUtil.WriteString(dataOut, ExtUtil.EmptyIfNull(mediaType));
            ExtUtil.Write(dataOut, new ExtWrapMap(attributeMap));
        }
    }
}
