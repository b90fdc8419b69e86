using System.Diagnostics.CodeAnalysis;

// Эти переносы строк появились независимо от среды разработки (VS, Rider)
// и при этом с разными настройками, как будто подключился внешний стайл-линтер, но
// его нет

[assembly: SuppressMessage("Style", "IDE0055:Исправить форматирование",
        Justification = "Сами по себе добавились переносы строк, никаких настроек не меняли", Scope = "module")]
[assembly: SuppressMessage("Major Code Smell", "S2369:Cast type should not be the same as expression type",
                Justification = "Кривое NET, ничего не могу сделать через extension method", Scope = "module")]
[assembly: SuppressMessage("Performance", "CA1806:Не пренебрегайте результатом метода",
                Justification = "Особенности console ReadKey", Scope = "module")]
[assembly: SuppressMessage("Performance", "CA1861:Допустить массиву константы",
                Justification = "Для однократных инициализаций ненужная перегрузка логики компилятора",
                    Scope = "module")]
[assembly: SuppressMessage("Design", "CA1515:Для внутренних типов возможность отображения общедоступна",
                Justification = "Константные классы без конструкторов нужны только в пределах сборки",
                    Scope = "module")]
[assembly: SuppressMessage("Reliability", "CA2021:Не используйте методы «Cast», «OfType», «AsEnumerable», «Select» и «Zip» для типов, которые могут быть несовместимы",
                Justification = "Особенности компиляции", Scope = "module")]
[assembly: SuppressMessage("Major Code Smell", "S6335:Parenthesizing the pattern may affect code semantics",
                Justification = "Модификатор обозначается to, поскольку andand может вызвать интерпретацию as алиас",
                Scope = "module")]
[assembly: SuppressMessage("Potential Code Quality Issue", "RS0051:Добавьте общедоступный API в файл неопубликованных интерфейсов",
                Justification = "Оказывается неопубликованные интерфейсы могут быть не только через RS0016",
                Scope = "module")]
[assembly: SuppressMessage("Potential Code Quality Issue", "RS0016:Добавить общедоступный символ в файл общедоступного интерфейса API",
                Justification = "Я не пробую автоматически сгенерировать файл PublicAPI.Shipped.txt и не могу нормально работать с этим функционалом", Scope = "module")]
[assembly: SuppressMessage("Major Code Smell", "S8102:Добавьте поддержку интерпретации индексов или диапазонов",
                Justification = "Я использую экстеншены чтобы не тащить лишнего для таргетов до Core 3",
                    Scope = "module")]
