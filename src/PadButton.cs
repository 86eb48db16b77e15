/*
 * Plain holder for one button's transform, image, click action and pressed-until time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PickYourNumber
{
    class PadButton
    {
        public RectTransform Rect;
        public Image Img;
        public Action Click;
        public float PressedUntil;
    }
}
