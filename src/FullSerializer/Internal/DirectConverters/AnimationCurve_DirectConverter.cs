/*
 * Converts a Unity AnimationCurve to and from three named members: "keys", "preWrapMode" and
 * "postWrapMode". CreateInstance supplies an empty curve that DoDeserialize then fills member by
 * member. Each member's outcome is merged into one fsResult, so a failure on one member is
 * reported without stopping the others.
 */
using System;
using System.Collections.Generic;
using FullSerializer.Internal;
using UnityEngine;

namespace FullSerializer.Internal.DirectConverters
{
    /// <summary>
    /// Serializes UnityEngine.AnimationCurve.
    /// </summary>
    public class AnimationCurve_DirectConverter : fsDirectConverter<AnimationCurve>
    {
        protected override fsResult DoSerialize(AnimationCurve model, Dictionary<string, fsData> serialized)
        {
            // Starts from success, and each += folds in that member's result, keeping any failure.
            fsResult result = fsResult.Success;

            result += SerializeMember(serialized, null, "keys", model.keys);
            result += SerializeMember(serialized, null, "preWrapMode", model.preWrapMode);
            result += SerializeMember(serialized, null, "postWrapMode", model.postWrapMode);

            return result;
        }

        protected override fsResult DoDeserialize(Dictionary<string, fsData> data, ref AnimationCurve model)
        {
            fsResult result = fsResult.Success;

            // Each member is read into a local first and then assigned back, because
            // AnimationCurve exposes these values as properties, which cannot be passed as out
            // arguments.
            Keyframe[] keys = model.keys;
            result += DeserializeMember(data, null, "keys", out keys);
            model.keys = keys;

            WrapMode preWrapMode = model.preWrapMode;
            result += DeserializeMember(data, null, "preWrapMode", out preWrapMode);
            model.preWrapMode = preWrapMode;

            WrapMode postWrapMode = model.postWrapMode;
            result += DeserializeMember(data, null, "postWrapMode", out postWrapMode);
            model.postWrapMode = postWrapMode;

            return result;
        }

        public override object CreateInstance(fsData data, Type storageType)
        {
            return new AnimationCurve();
        }
    }
}
