namespace TalleNo.App
{
    /// <summary>
    /// Icon의 모양. 이름을 소문자로 바꾼 것이 Resources/icons의 PNG 이름이라 이름을 바꾸면 찾는 파일도 바뀐다.
    /// </summary>
    public enum IconKind
    {
        Search, Phone, Video, Menu, Plus, Smiley, Document, Shop, Inventory, Megaphone,
        ChevronDown, ChevronUp, Person, WinMin, WinMax, Mask, WinClose, Quest, Mine, Cart,
        Check, Podium, Party, Lock, Bars, Anvil, Paw, Flame, Bolt, Gear,
        Bell, Exit, Chart, Scale, Armor, Ore, Book, Guild,
    }
}
