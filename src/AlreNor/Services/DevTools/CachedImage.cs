/*
 * Holds one image that can exist as a Unity sprite, as a base64 PNG string, or both, and converts
 * lazily between them. Each form is computed from the other on first request and then kept. The
 * suffix is stored alongside so callers can check whether a cached copy still matches a requested
 * variant.
 */
using AlreNor.Libs.JSON;
using System;
using UnityEngine;

namespace AlreNor.Services.DevTools
{
	public class CachedImage : JSONBasedClass
	{
		private static readonly Vector2 PIVOT = new Vector2(0.5f, 0.5f);

		private string _suffix;
		private string _image64;
		private Sprite _sprite;

		// constructor
		public CachedImage () { }
		public CachedImage (JSONObject json) : this () {
			Init(json);
		}
		public CachedImage (string suffix, Sprite sprite) : this () {
			this._suffix = suffix;
			this._sprite = sprite;
		}

		public override void Init (JSONObject json)
		{
			// Only the base64 text is read here; the sprite is built later, on the first GetSprite
			// call.
			this._suffix = json["suffix"];
			this._image64 = json["image64"];
		}

		public bool SuffixEquals (string suffix) {
			// Null and empty suffixes count as equal, so "" matches null, while "v=2" matches only
			// "v=2".
			return ((string.IsNullOrEmpty(_suffix) && string.IsNullOrEmpty(suffix)) || (!string.IsNullOrEmpty(_suffix) && _suffix.Equals(suffix)));
		}

		public Sprite GetSprite () {
			if (_sprite != null) {
				return _sprite;
			} else {

				// convert to sprite
				Texture2D texture = new Texture2D(1, 1);
				// LoadImage resizes the 1x1 placeholder to the decoded image's real size, so the
				// Rect below covers the whole picture.
				texture.LoadImage(Convert.FromBase64String(_image64));
				_sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), PIVOT);

				// return sprite
				return _sprite;
			}
		}

		private string GetBase64 () {
			if (!string.IsNullOrEmpty(_image64)) {
				return _image64;
			} else {
				// Reached only when there is no base64 text, so _sprite must be set here, as it is
				// after the (suffix, sprite) constructor.
				byte[] texture = _sprite.texture.EncodeToPNG();
				_image64 = Convert.ToBase64String(texture);
				return _image64;
			}
		}

		// TO JSON
		public override JSONObject ToJSON () {
			JSONObject json = new JSONObject();
			json	.Accumulate("suffix", _suffix)
				.Accumulate("image64", GetBase64());
			return json;
		}
	}
}
