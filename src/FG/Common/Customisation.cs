/*
 * Defines customisation options identified by a string Id, the selections a character wears, and
 * the handler that stores what has been applied to one character. Selections are built from a
 * loadout DTO and compared slot by slot on Id alone. CustomisationSelectionUtils publishes them on
 * the shared Broadcaster, where handlers registered for CustomisationSelections receive them.
 */
using System.Collections.Generic;
using Events;
using FallGuys.Player.Protocol.Client.Cosmetics;
using UnityEngine;

namespace FG.Common
{
    public class CustomisationOption
    {
        public string Id;

        public CustomisationOption(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The Id is what appears when an option is formatted, as in the screen command's costume
        /// line, e.g. "top Default_Top".
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }

    public class CostumeOption : CustomisationOption
    {
        public enum CostumeType
        {
            Top,
            Bottom,
            Full
        }

        public CostumeType Type;

        public CostumeOption(string id, CostumeType type) : base(id)
        {
            Type = type;
        }
    }

    public class ColourOption : CustomisationOption
    {
        public ColourOption(string id) : base(id)
        {
        }
    }

    public class PatternOption : CustomisationOption
    {
        public PatternOption(string id) : base(id)
        {
        }
    }

    public class FaceplateOption : CustomisationOption
    {
        public FaceplateOption(string id) : base(id)
        {
        }
    }

    /// <summary>
    /// The option lists the customisation screens choose from; top and bottom costumes are indexed together.
    /// </summary>
    public class CommonConfig : ScriptableObject
    {
        public List<CostumeOption> topCostumes = new List<CostumeOption>();
        public List<CostumeOption> bottomCostumes = new List<CostumeOption>();
        public List<ColourOption> colourOptions = new List<ColourOption>();
    }

    public class CustomisationSelections
    {
        public CostumeOption CostumeTopOption;
        public CostumeOption CostumeBottomOption;
        public CostumeOption CostumeFullOption;
        public ColourOption ColourOption;
        public PatternOption PatternOption;
        public FaceplateOption FaceplateOption;

        public static CustomisationSelections FromLoadoutDto(LoadoutDto loadout)
        {
            // A null loadout, or a missing entry in it, gives a null option. The full costume is
            // never filled from a loadout.
            return new CustomisationSelections
            {
                CostumeTopOption = loadout?.CostumeTop == null ? null : new CostumeOption(loadout.CostumeTop, CostumeOption.CostumeType.Top),
                CostumeBottomOption = loadout?.CostumeBottom == null ? null : new CostumeOption(loadout.CostumeBottom, CostumeOption.CostumeType.Bottom),
                ColourOption = loadout?.Colour == null ? null : new ColourOption(loadout.Colour),
                PatternOption = loadout?.Pattern == null ? null : new PatternOption(loadout.Pattern),
                FaceplateOption = loadout?.Faceplate == null ? null : new FaceplateOption(loadout.Faceplate)
            };
        }

        public bool LoadoutSelectionEquals(CustomisationSelections other)
        {
            // Two selections match when every slot pairs the same Ids; two empty slots count as
            // equal.
            return other != null
                && SameId(CostumeTopOption, other.CostumeTopOption)
                && SameId(CostumeBottomOption, other.CostumeBottomOption)
                && SameId(CostumeFullOption, other.CostumeFullOption)
                && SameId(ColourOption, other.ColourOption)
                && SameId(PatternOption, other.PatternOption)
                && SameId(FaceplateOption, other.FaceplateOption);
        }

        private static bool SameId(CustomisationOption a, CustomisationOption b)
        {
            // Null propagation makes a missing option compare as a null Id.
            return a?.Id == b?.Id;
        }
    }

    public static class CustomisationSelectionUtils
    {
        public static void BroadcastCustomisationSelections(CustomisationSelections selections)
        {
            // Handlers are called inline before this returns; with none registered for this type,
            // nothing happens.
            Broadcaster.Instance.Broadcast(selections);
        }
    }

    /// <summary>
    /// Keeps the options applied to one character; a costume goes to the slot its type names.
    /// </summary>
    public class FallguyCustomisationHandler : MonoBehaviour
    {
        public ColourOption Colour { get; private set; }
        public PatternOption Pattern { get; private set; }
        public FaceplateOption Faceplate { get; private set; }
        public CostumeOption Top { get; private set; }
        public CostumeOption Bottom { get; private set; }
        public CostumeOption Full { get; private set; }

        public void UpdateColourOption(ColourOption option)
        {
            Colour = option;
        }

        public void UpdatePatternTexture(PatternOption option)
        {
            Pattern = option;
        }

        public void UpdateFaceplateColours(FaceplateOption option)
        {
            Faceplate = option;
        }

        public void UpdateCostumeOption(CostumeOption option, bool immediately)
        {
            // A null costume is ignored and leaves the slot as it was. The colour, pattern and
            // faceplate setters, by contrast, store null and clear their slot.
            if (option == null)
            {
                return;
            }
            switch (option.Type)
            {
                case CostumeOption.CostumeType.Top:
                    Top = option;
                    break;
                case CostumeOption.CostumeType.Bottom:
                    Bottom = option;
                    break;
                // Full, and any type not listed above, lands in the Full slot.
                default:
                    Full = option;
                    break;
            }
        }
    }
}
