/*
 * Checks that the two exercise resource files load through Res.Json as the same eight exercises in
 * the same order. It also checks that they cover every focus id and that each entry has text
 * fields and a positive duration.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NoodlePet.Tests
{
    public class ExerciseDataTests
    {
        // Brain.FocusNeck and Brain.FocusHips together; Brain itself can't load under Mono.
        static readonly string[] FocusIds = { "chin-tuck", "neck-side", "scap", "doorway", "t-ext", "walk", "hip-flexor", "calf-raise" };

        [Fact]
        public void BothLanguages_LoadAsBrainLoadsThem_WithTheSameExercises()
        {
            var zh = Res.Json<List<Exercise>>("exercises.json");
            var en = Res.Json<List<Exercise>>("exercises.en.json");
            Assert.Equal(8, zh.Count);
            // Comparing the id sequences checks order as well as membership.
            Assert.Equal(zh.Select(x => x.id), en.Select(x => x.id));
            // Except leaves any focus id that is absent from the list, so an empty result means
            // all of them are present.
            Assert.Empty(FocusIds.Except(zh.Select(x => x.id)));
            foreach (var ex in zh.Concat(en))
            {
                // The id is the failure message, so a bad entry is named.
                Assert.False(string.IsNullOrEmpty(ex.name) || string.IsNullOrEmpty(ex.instruction) || string.IsNullOrEmpty(ex.spec), ex.id);
                Assert.True(ex.seconds > 0, ex.id);
            }
        }
    }
}
