using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Metalama.Patterns.Observability;

namespace Galvotra.Tags;

#region Объявления классов

/// <summary>
/// Базовый класс тегов 
/// </summary>
[Observable] public abstract class Tag : ITagKey, INotifyPropertyChanged {

  #region Ключевые свойства

  /// <summary> Идентификатор устройства </summary>
  public int DeviceId { get; }

  /// <summary> Идентификатор агрегата </summary>
  public int Uid { get; }

  /// <summary> Адрес тега </summary>
  public string Addr { get; }

  /// <summary> Категория тега </summary>
  public TagCategory Category { get; }

  /// <summary> Ключ тега </summary>
  public TagKey Key => new(DeviceId, Uid, Addr, Category);

  /// <summary> Ключ основного тега </summary>
  public MainTagKey MainKey => new(this);

  #endregion



  #region Записываемые свойства

  TagValueType _valueType;
  /// <summary> Тип значения </summary>
  public TagValueType ValueType {
    get => _valueType;
    // Reference comparison: a different string instance with equal text still raises the
    // notification.
    set { if (!ReferenceEquals(value, _valueType)) { _valueType = value; OnPropertyChanged(nameof(ValueType)); } }
  }


  string _label;
  /// <summary> Подпись тега - для представления в пользовательском интерфейсе и мнемосхемах </summary>
  public string Label {
    get => _label;
    set { if (!ReferenceEquals(value, _label)) { _label = value; OnPropertyChanged(nameof(Label)); } }
  }


  int _sourceChannelNo;
  /// <summary>
  /// Номер канала-источника данных тега - для привязки каналов опроса и тегов в конфигурации приложения.
  /// </summary>
  public int SourceChannelNo {
    get => _sourceChannelNo;
    // FullAddr is notified together with SourceChannelNo because the channel number is part of the
    // address text.
    set { if (_sourceChannelNo != value) { _sourceChannelNo = value; _fullAddr = null; OnPropertyChanged(nameof(FullAddr)); OnPropertyChanged(nameof(SourceChannelNo)); } }
  }


  /// <summary>
  /// Признак привязки категории тега к каналу
  /// </summary>
  [NotObservable] public bool IsChannelSpecific => Category.IsChannelSpecific;


  /// <summary>
  /// Путь к тегу, пригодный для отображения оператору и регистрации в журнале на рабочих станциях
  /// </summary>
  public string FullAddr {
    get {
      // Built on first read and cached. Examples: DeviceId 3, Uid 5, channel 2, Addr "X" gives
      // "Dev 3 Uid 5 Ch 2 X". DeviceId 0, Uid 7 gives "Unit 7 X". Subtags get the category code
      // appended in brackets.
      if (_fullAddr == null) {
        var sb = new StringBuilder(100 + Addr.Length);
        if (DeviceId != 0) {
          sb.Append("Dev ").Append(DeviceId).Append(' ');

          if (Uid != 0)
            sb.Append("Uid ").Append(Uid).Append(' ');

        } else sb.Append("Unit ").Append(Uid).Append(' ');

        if (SourceChannelNo != 0) sb.Append("Ch ").Append(SourceChannelNo).Append(' ');
        sb.Append(Addr);
        if (Category.IsSubtag) sb.Append(" [").Append(Category.Code).Append(']');

        _fullAddr = sb.ToString();
      }
      return _fullAddr;
    }
  } string _fullAddr;

  #endregion



  #region Реализация Tag

  /// <summary> Тег можно использовать как его ключ </summary>
  public static implicit operator TagKey(Tag tag) => tag.Key;

  #endregion



  #region Нереактивные свойства

  int _id;
  /// <summary>
  /// Индекс тега
  /// </summary>
  public int Id {
    get => _id;
    set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } }
  }


  object _value;
  /// <summary>
  /// Значение тега. Если есть перезаписанное значение (<see cref="OverrideValue"/>),
  /// оно всегда превалирует. Целые значения нормализуются к <see cref="long"/>, вещественные - к <see cref="float"/>
  /// </summary>
  [NotObservable]
  public object Value {
    // Reads return OverrideValue whenever it is non-null, but the setter below only ever writes
    // _value, so an assignment stays hidden while an override exists.
    get => OverrideValue ?? _value;
    set {
      // Integers are stored as long and floating values as float, so the type check and equality
      // test below compare a single boxed type. long and float pass through unchanged.
      switch (value) {
        case byte u8: value = (long)u8; break;
        case sbyte i8: value = (long)i8; break;
        case short i16: value = (long)i16; break;
        case ushort u16: value = (long)u16; break;
        case int i32: value = (long)i32; break;
        case uint u32: value = (long)u32; break;
        case ulong u64: value = (long)u64; break;
        // Finite doubles outside the float range are clamped rather than cast, e.g. 1e39 becomes
        // float.MaxValue. NaN and infinities go through the plain cast.
        case double f64: if (double.IsFinite(f64) && f64 > float.MaxValue) value = float.MaxValue;
                         else if (double.IsFinite(f64) && f64 < float.MinValue) value = float.MinValue;
                         else value = (float)f64; break;
        case decimal d: if ((double)d > Math.Ceiling(float.MaxValue)) value = float.MaxValue;
                        else if ((double)d < Math.Floor(float.MinValue)) value = float.MinValue;
                        else value = (float)d; break;

      }

      // Compares against the stored value, not the override. An equal value returns here with no
      // type check and no notification. Boxed long 5 and float 5 are not equal.
      if ((value == null & _value == null) || (value != null && _value != null && value.Equals(_value))) return;

      // Null is accepted for every ValueType. The check uses the current ValueType, and changing
      // ValueType never converts a value already stored.
      if (value != null && (
            ValueType == TagValueType.Bool && value is not bool
         || ValueType == TagValueType.Int && value is not long
         || ValueType == TagValueType.Float && value is not float
         || ValueType == TagValueType.String && value is not string
         || ValueType == TagValueType.Duration && value is not TimeSpan
         || ValueType == TagValueType.Timestamp && value is not DateTimeOffset))
        throw new ArgumentException($"Unexpected {value.GetType()} value when tag '{Key}' is {ValueType}", nameof(value));

      _value = value;
      DataLastUpdatedAt = GalvotraTime.Now;
      OnPropertyChanged(nameof(Value));
    }
  }


  /// <summary> Возвращает значение тега, приведенное к строковому типу </summary>
  public string GetStringValue() {
    // Uses Value, so an override is formatted in place of the stored value. The casts rely on the
    // value matching ValueType.
    if (Value == null) return null;

    if(ValueType == TagValueType.String) return (string)Value;

    else if(ValueType == TagValueType.Bool) {
      if (!(bool)Value) return bool.FalseString; else return bool.TrueString;
    }

    else if (ValueType == TagValueType.Float)
      return ((float)Value).ToString(TagValueType.Float.DefaultFormatStr, CultureInfo.InvariantCulture);

    else if (ValueType == TagValueType.Int)
      return ((long)Value).ToString(TagValueType.Int.DefaultFormatStr, CultureInfo.InvariantCulture);

    else if (ValueType == TagValueType.Duration)
      return ((TimeSpan)Value).ToString(TagValueType.Duration.DefaultFormatStr, CultureInfo.InvariantCulture);

    else if (ValueType == TagValueType.Timestamp)
      return ((DateTimeOffset)Value).ToString(TagValueType.Timestamp.DefaultFormatStr, CultureInfo.InvariantCulture);

    else throw new NotSupportedException();
  }


  /// <summary> Событие задания значения тега пользователем </summary>
  public event EventHandler ValueUpdatedByUser;


  /// <summary> Задаёт значение тега и инициирует событие <see cref="ValueUpdatedByUser"/> </summary>
  public void SetValueFromUser(object newValue) {
    Value = newValue;
    // Raised even when the setter returned early because the value was unchanged, and never raised
    // if the setter threw. The event args carry the value as passed, before normalization.
    ValueUpdatedByUser?.Invoke(this, new TagValueChangedArgs(newValue));
  }


  object _overrideValue; public object OverrideValue {
    get => _overrideValue; protected set {
      // This is a reference comparison on object. A new boxed copy of an equal value still counts
      // as a change.
      if (value != _overrideValue) { _overrideValue = value; OnPropertyChanged(nameof(OverrideValue)); }
    }
  }


  DateTimeOffset _configLastUpdatedAt;
  /// <summary>
  /// Время последнего обновления конфигурации тега
  /// </summary>
  public DateTimeOffset ConfigLastUpdatedAt {
    get => _configLastUpdatedAt;
    set { if (_configLastUpdatedAt != value) { _configLastUpdatedAt = value; OnPropertyChanged(nameof(ConfigLastUpdatedAt)); } }
  }


  DateTimeOffset _dataLastUpdatedAt;
  /// <summary>
  /// Время последнего обновления значения тега
  /// </summary>
  public DateTimeOffset DataLastUpdatedAt {
    get => _dataLastUpdatedAt;
    set { if (_dataLastUpdatedAt != value) { _dataLastUpdatedAt = value; OnPropertyChanged(nameof(DataLastUpdatedAt)); } }
  }



  #endregion


  #region Конструкторы и фабричные методы

  /// <summary> Защищённый конструктор </summary>
  protected Tag(int deviceId, int uid, string addr, TagCategory cat, string label, TagValueType valueType) {
    // At least one id must be non-zero, so FullAddr always begins with a "Dev" or "Unit" prefix.
    if (deviceId == 0 & uid == 0)
      throw new ArgumentException("Идентификаторы устройства и агрегата не могут быть одновременно 0");

    DeviceId = deviceId;
    Uid = uid;
    Addr = addr;
    Category = cat;
    Label = label;
    ValueType = valueType;
  }

  /// <summary> Фабричный метод для создания тега по его категории </summary>
  public static Tag Create(int deviceId, int uid, string addr, TagCategory cat, string label, TagValueType valueType)
    => cat.IsSubtag
     ? new Subtag(deviceId, uid, addr, cat, label, valueType)
     : new MainTag(deviceId, uid, addr, cat, label, valueType, Array.Empty<Subtag>());

  /// <summary> Сравнивает настраиваемые параметры тега: тип значения, подпись и номер канала </summary>
  public bool SameConfigWith(Tag other)
    => ValueType == other.ValueType & Label == other.Label & SourceChannelNo == other.SourceChannelNo;

  public override string ToString() => $"{GetType().Name}{{\"{FullAddr}\"={Value}}}";

  #endregion


  #region INotifyPropertyChanged

  /// <summary> Отправляет событие <see cref="PropertyChanged"/> </summary>
  protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new (propertyName));

  /// <summary> Реализация интерфейса INotifyPropertyChanged - событие изменения свойства </summary>
  public event PropertyChangedEventHandler PropertyChanged;

  #endregion
}
#endregion
