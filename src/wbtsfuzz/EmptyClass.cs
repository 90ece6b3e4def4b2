/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace wbtsfuzz {
  public class EmptyClass {

    public EmptyClass() {
    }

  }
}
