namespace BriviNo.Shared.Storage;

/// <summary>
/// Запись для хранения сетевой шахматной комнаты. Содержит только простые
/// значения: строки, числа и перечисления.
/// </summary>
/// <param name="RoomId">Персистентный идентификатор комнаты.</param>
/// <param name="Name">Название комнаты.</param>
/// <param name="RealmId">Идентификатор мира.</param>
/// <param name="TimeControl">Строка контроля времени (<c>3+2</c>, <c>blitz</c> …).</param>
/// <param name="Pool">Пул рейтингов комнаты.</param>
/// <param name="MinRating">Минимальный рейтинг для входа.</param>
/// <param name="MaxRating">Максимальный рейтинг для входа.</param>
/// <param name="Capacity">Вместимость комнаты.</param>
/// <param name="Rated">Влияет ли результат на рейтинги.</param>
/// <param name="SubscribersOnly">Только для подписчиков.</param>
/// <param name="IsOfficial">Официальная комната.</param>
/// <param name="CreatedBy">Учётная запись создателя.</param>
/// <param name="CreatedAt">Когда создана.</param>
public sealed record StoredRoom(
    System.Guid RoomId,
    string Name,
    string RealmId,
    string TimeControl,
    RatingPool Pool,
    int MinRating,
    int MaxRating,
    int Capacity,
    bool Rated,
    bool SubscribersOnly,
    bool IsOfficial,
    string CreatedBy,
    System.DateTimeOffset CreatedAt);

/// <summary>
/// Сохранённый полуход: ход в UCI, запись в SAN, FEN после хода, остаток
/// на часах и время на обдумывание.
/// </summary>
public sealed record StoredMove(
    int Ply,
    string Uci,
    string San,
    string FenAfter,
    int ClockMs,
    int ThinkMs);

/// <summary>
/// Изменение рейтинга одного игрока в пуле: значения до и после, K-фактор,
/// ожидаемый и фактический результат и признак достижения 2400.
/// </summary>
public sealed record StoredRatingChange(
    string PlayerId,
    RatingPool Pool,
    double Before,
    double After,
    int K,
    double Expected,
    double Score,
    bool Reached2400);
