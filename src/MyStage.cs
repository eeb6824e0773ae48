/*
 * One stage from the service's stages answer, with every field kept as text.
 */
namespace MelleMex
{
    class MyStage
    {
        public string Stage;
        public string StageID;
        public string StageContact;
        public string StageLength;
        public string StageNext;
    }
}
